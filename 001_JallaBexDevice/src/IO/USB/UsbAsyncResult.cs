/*
 * Tracks one asynchronous USB transfer for the IAsyncResult pattern. Every field is guarded by a
 * lock on the instance. PostCompletion records the outcome once, signals any wait handle, and then
 * runs the callback, either inline or on the thread pool.
 */
using System;
using System.Threading;

namespace JallaBex.Device.IO.USB
{
    public class UsbAsyncResult : IAsyncResult, IDisposable
    {
        private readonly AsyncCallback callback;
        private readonly object state;

        private Exception exception;
        /// <summary>
        /// Created lazily by AsyncWaitHandle, so transfers nobody waits on never allocate an event.
        /// </summary>
        private ManualResetEvent waitHandle;

        private bool completedSynchronously;
        private bool completed;

        private int bytesTransferred;

        public UsbAsyncResult(AsyncCallback callback, object state)
        {
            this.callback = callback;
            this.state = state;
        }

        /// <summary>
        /// Releases the event if one was created. A later read of AsyncWaitHandle would create a
        /// fresh one.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (this.waitHandle != null)
                {
                    this.waitHandle.Dispose();
                    this.waitHandle = null;
                }
            }

            GC.SuppressFinalize(this);
        }

        #region IAsyncResult
        public object AsyncState { get { return this.state; } }
        /// <summary>
        /// A new event starts in the signalled state when the transfer has already completed, so
        /// waiting after completion returns at once.
        /// </summary>
        public WaitHandle AsyncWaitHandle { get { lock (this) { return this.waitHandle == null ? (this.waitHandle = new ManualResetEvent(this.completed)) : this.waitHandle; } } }
        public int BytesTransferred { get { lock (this) { return bytesTransferred; } } }
        public bool CompletedSynchronously { get { lock (this) { return this.completedSynchronously; } } }
        public Exception Exception { get { lock (this) { return this.exception; } } }
        public bool IsCompleted { get { lock (this) { return this.completed; } } }
        #endregion

        /// <summary>
        /// The result fields and the event are updated under the lock before the callback runs. A
        /// callback can therefore read BytesTransferred or Exception right away.
        /// </summary>
        internal void PostCompletion(int numBytes, Exception exception, bool completedSynchronously, bool synchronousCallback)
        {
            lock (this)
            {
                this.completed = true;
                this.completedSynchronously = completedSynchronously;
                this.bytesTransferred = numBytes;
                this.exception = exception;

                if (this.waitHandle != null)
                {
                    this.waitHandle.Set();
                }
            }

            // The callback runs outside the lock, so a callback that blocks or takes locks does
            // not hold up readers of this object.
            if (this.callback != null)
            {
                if (synchronousCallback)
                {
                    InvokeCallback(null);
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(InvokeCallback));
                }
            }
        }

        private void InvokeCallback(object state)
        {
            this.callback(this);
        }
    }
}
