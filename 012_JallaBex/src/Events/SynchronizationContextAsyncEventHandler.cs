/*
 * Variant that posts the handler call to the captured synchronization context, so Handle returns
 * without waiting and exceptions are recorded later.
 */
using System.Threading;

namespace JallaBex.Events
{
    public class SynchronizationContextAsyncEventHandler : SynchronizationContextEventHandler
    {
        public SynchronizationContextAsyncEventHandler()
        {
        }

        protected override void Handle(SendOrPostCallback callback, object state)
        {
            this.SyncContext.Post(callback, state);
        }
    }
}
