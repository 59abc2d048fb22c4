using System;
using System.Windows.Forms;
using Control = System.Windows.Controls.Control;

namespace JallaBex.UI.Support
{
    public static class NotifyIconExtensions
    {

        public static void ShowBalloonTip(this NotifyIcon icon, int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon, Action<object, EventArgs> action)
        {
            // Assigned null first so the lambda can refer to itself. The handler removes itself
            // after the first click or when the balloon closes, so action runs at most once.
            EventHandler handler = null;
            EventHandler closed = null;
            handler = new EventHandler((sender, e) =>
            {
                action(sender, e);

                icon.BalloonTipClicked -= handler;
                icon.BalloonTipClosed -= closed;
                handler = null;
            });
            closed = new EventHandler((sender, e) =>
            {
                icon.BalloonTipClicked -= handler;
                icon.BalloonTipClosed -= closed;
            });
            icon.BalloonTipClicked += handler;
            icon.BalloonTipClosed += closed;

            icon.ShowBalloonTip(timeout, tipTitle, tipText, tipIcon);
        }

    }
}
