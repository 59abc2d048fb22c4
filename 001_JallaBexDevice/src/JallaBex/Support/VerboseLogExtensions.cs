using log4net;

namespace JallaBex.Support
{
    public static class VerboseLogExtensions
    {
        /// <summary>
        /// A warning that is only written while the verbose level is enabled.
        /// </summary>
        public static void WarnIfVerbose(this ILog log, string message)
        {
            if (log.IsVerboseEnabled())
                log.Warn(message);
        }
    }
}
