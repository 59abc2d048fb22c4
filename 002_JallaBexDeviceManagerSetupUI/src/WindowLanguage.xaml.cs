/*
 * Shows the first window in full UI mode and hands over to WindowSetup when the user clicks Next.
 * Cancel closes the window, and its Closed handler shuts down the dispatcher, which lets
 * Bootstrapper.Run go on to quit the engine. Next first removes that handler, so the dispatcher
 * keeps running for the setup window.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using JallaBex.UI.Controls;

namespace JallaBex.Device.Manager.Setup.UI
{
    public partial class WindowLanguage : MagicWindow
    {
        private Bootstrapper Bootstrapper { get; set; }

        public WindowLanguage(Bootstrapper bootstrapper)
        {
            InitializeComponent();

            // The native handle exists only once the window has loaded, so it is stored then.
            Loaded += (s, e) => bootstrapper.WindowHandle = new WindowInteropHelper(this).Handle;
            Closed += Window_Closed;

            using (System.Drawing.Icon ico = System.Drawing.Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName))
            {
                this.Icon = Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }

            DataContext = bootstrapper;
            Bootstrapper = bootstrapper;
        }

        private void Window_Closed(Object sender, EventArgs e)
        {
            this.Dispatcher.InvokeShutdown();
        }

        /// <summary>
        /// Sets DeviceManagerTransforms to ":" followed by the current culture's LCID. For example,
        /// LCID 1031 gives ":1031".
        /// </summary>
        private void ButtonNext_Click(Object sender, RoutedEventArgs e)
        {
            // Apply language transform.
            Bootstrapper.Engine.SetVariableString("DeviceManagerTransforms", ":" + CultureInfo.CurrentCulture.LCID.ToString(), false);

            // Show device manager setup window.
            Closed -= Window_Closed;
            // The Closed handler was removed above, so closing this window does not end the
            // dispatcher that the new window needs.
            WindowSetup setupWindow = new WindowSetup(Bootstrapper);
            setupWindow.Show();
            
            Close();
        }

        private void ButtonCancel_Click(Object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
