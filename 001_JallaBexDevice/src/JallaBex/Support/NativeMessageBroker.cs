using System;
using System.Collections.Generic;

namespace JallaBex.Support
{
    /// <summary>
    /// Handles Windows native messages.
    /// </summary>
    public class NativeMessageBroker : IDisposable
    {
        private List<NativeMessageHandler> messageHandler = new List<NativeMessageHandler>();
        private IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// Unregisters all registered handlers.
        /// </summary>
        public void Dispose()
        {
            // Handlers stay in the list after Dispose; only their own registration is released.
            foreach (var nativeHandler in this.messageHandler)
                nativeHandler.Unregister();
        }

        /// <summary>
        /// Gets or sets the Window handle to work with.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return handle;
            }
            set
            {
                // The handle can be set only once; a second assignment throws while a non-zero
                // handle is stored.
                if (this.handle != IntPtr.Zero)
                    throw new InvalidOperationException("Handle already set");
                this.handle = value;
            }
        }

        /// <summary>
        /// Handles the Windows native messages routing. Typically called by a WndProc
        /// </summary>
        /// <param name="msg">Int value of Windows.Forms.Message</param>
        /// <param name="type">Message specific type</param>
        /// <param name="data">Message specific data</param>
        public void HandleMessage(int msg, int type, IntPtr data)
        {
            // Every handler whose CanHandle accepts the code receives the message, so several
            // handlers can react to one message.
            foreach (var nativeHandler in this.messageHandler)
            {
                if (nativeHandler.CanHandle(msg))
                    nativeHandler.HandleMessage(type, data);
            }
        }

        /// <summary>
        /// Registers an additional NativeMessageHandler
        /// </summary>
        /// <param name="handler">The NativeMessageHandler</param>
        public void Register(NativeMessageHandler handler)
        {
            this.messageHandler.Add(handler);
            // Handlers get the handle current at registration time, so Handle should be set before
            // handlers are registered.
            handler.Register(this.handle);
        }

        /// <summary>
        /// Unregisters a NativeMessageHandler
        /// </summary>
        /// <param name="handler">The NativeMessageHandler</param>
        public void Unregister(NativeMessageHandler handler)
        {
            // Unregister is called on the handler even if it was not in the list.
            this.messageHandler.Remove(handler);
            handler.Unregister();
        }
    }
}
