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
            // after the first click, so action runs at most once.
            EventHandler handler = null;
            handler = new EventHandler((sender, e) =>
            {
                action(sender, e);

                icon.BalloonTipClicked -= handler;
                handler = null;
            });
            icon.BalloonTipClicked += handler;

            icon.ShowBalloonTip(timeout, tipTitle, tipText, tipIcon);
        }

    }
}
