/*
 * Creates a hidden native window that passes every message it receives to a NativeMessageBroker
 * and then to default handling. The constructor creates the window handle. Run pumps messages on
 * the calling thread and blocks until Dispose ends that loop.
 */
using log4net;
using System;
using System.Windows.Forms;

namespace JallaBex.Support
{
    public class NativeMessageWindow : NativeWindow, IDisposable
    {
        private readonly ILog logger = LogManager.GetLogger(typeof(NativeMessageWindow));
        private readonly NativeMessageBroker nativeBroker;
        private ApplicationContext context;


        public NativeMessageWindow(NativeMessageBroker nativeBroker)
        {
            this.nativeBroker = nativeBroker;
            // The window belongs to the thread that creates it, and its messages are dispatched
            // only by a message loop running on that thread.
            CreateHandle(new CreateParams());
        }


        public void Dispose()
        {
            if (context != null)
            {
                // Makes the Application.Run call in Run return.
                context.ExitThread();
                context = null;
            }
        }

        public void Run()
        {
            context = new ApplicationContext();
            Application.Run(context);
        }

        protected override void WndProc(ref Message m)
        {
            if (logger.IsTraceEnabled())
            {
                logger.TraceFormat("Recieved message (Msg={0}, LParam={1}, WParam={2})", m.Msg, m.LParam, m.WParam);
            }

            // The broker sees each message before default processing.
            nativeBroker.HandleMessage(m.Msg, (int)m.WParam, m.LParam);

            base.WndProc(ref m);
        }
    }
}
