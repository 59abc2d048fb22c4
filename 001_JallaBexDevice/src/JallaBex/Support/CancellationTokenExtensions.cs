using System.Threading;

namespace JallaBex.Support
{
    public static class CancellationTokenExtensions
    {
        /// <summary>
        /// Pulses the monitor's waiters when the token is cancelled, so a Monitor.Wait wakes up.
        /// </summary>
        public static CancellationTokenRegistration RegisterMonitor(this CancellationToken token, object monitor)
        {
            return token.Register(() =>
            {
                lock (monitor)
                    Monitor.PulseAll(monitor);
            });
        }
    }
}
