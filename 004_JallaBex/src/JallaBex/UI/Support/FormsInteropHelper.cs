/*
 * Adapts a WPF Window to the Windows Forms IWin32Window interface by exposing the window's native
 * handle, so WPF windows can be passed as owners to Forms dialogs.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace JallaBex.UI.Support
{

    /// <summary>
    /// From http://www.gamasutra.com/view/feature/1445/implementing_a_fully_featured_wpf_.php?print=1
    /// </summary>
    public class FormsInteropHelper : System.Windows.Forms.IWin32Window
    {
        private readonly WindowInteropHelper helper;

        public FormsInteropHelper(Window window)
        {
            helper = new WindowInteropHelper(window);
        }

        public IntPtr Handle => helper.Handle;
    }
}
