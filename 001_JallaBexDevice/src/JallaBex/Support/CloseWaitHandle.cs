/*
 * A manual-reset event created unsignaled; once set it stays signaled for every waiter until
 * reset, and it carries a read-only reconnect flag fixed at construction.
 */
using System.Threading;

namespace JallaBex.Support
{
    public class CloseWaitHandle : EventWaitHandle
    {
        private readonly bool reconnect;

        public CloseWaitHandle(bool reconnect)
          : base(false, EventResetMode.ManualReset)
        {
            this.reconnect = reconnect;
        }

        public bool IsReconnect
        {
            get { return this.reconnect; }
        }
    }
}
