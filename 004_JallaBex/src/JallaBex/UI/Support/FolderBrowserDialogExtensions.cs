/*
 * Shows a FolderBrowserDialog with a preselected path and scrolls its tree so that the selected
 * folder is visible. Before the modal call blocks, a background thread starts polling every 200 ms
 * for a dialog owned by the calling thread. Once the dialog appears, the thread finds its tree
 * view, asks for the selected item and sends it the ensure-visible message. If that thread is
 * still polling when the dialog returns, it is aborted.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace JallaBex.UI.Support
{
    /// <summary>
    /// https://stackoverflow.com/questions/2939915/preselecting-the-path-in-a-folderbrowserdialog
    /// </summary>
    public static class FolderBrowserDialogExtensions
    {
        /// <summary>
        /// Tree view message codes are offsets from TV_FIRST, so TVM_GETNEXTITEM is 0x1100 + 10 =
        /// 0x110A.
        /// </summary>
        private const int TV_FIRST = 0x1100;
        private const int TVM_EXPAND = TV_FIRST + 2;
        private const int TVM_SELECTITEM = TV_FIRST + 11;
        private const int TVM_GETNEXTITEM = TV_FIRST + 10;
        private const int TVM_GETITEM = TV_FIRST + 12;
        private const int TVM_ENSUREVISIBLE = TV_FIRST + 20;

        private const int TVE_COLLAPSE = 0x0001;
        private const int TVE_EXPAND = 0x0002;
        private const int TVE_TOGGLE = 0x0003;

        private const int TVGN_ROOT = 0x0000;
        private const int TVGN_NEXT = 0x0001;
        private const int TVGN_CHILD = 0x0004;
        private const int TVGN_FIRSTVISIBLE = 0x0005;
        private const int TVGN_NEXTVISIBLE = 0x0006;
        private const int TVGN_CARET = 0x0009;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string lpClassName, string lpWindowName);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr procId);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public static DialogResult ShowDialog(this FolderBrowserDialog dialog, string path)
        {
            return ShowDialog(dialog, path, null);
        }

        public static DialogResult ShowDialog(this FolderBrowserDialog dialog, string path, IWin32Window parent)
        {
            // The id is captured here because inside the worker thread GetCurrentThreadId would
            // return the worker's own id, not the id of the thread that will own the dialog.
            uint mainThread = GetCurrentThreadId();

            dialog.SelectedPath = path;

            // wait for the dialog to be open
            Thread thread = new Thread(() =>
            {
                IntPtr hwndDlg;
                IntPtr hwndTree;
                // The loop repeats until both the browse control and its SysTreeView32 child
                // exist. If the dialog never appears, it keeps polling until it is aborted.
                while (true)
                {
                    Thread.Sleep(200);
                    hwndDlg = GetDialogWindow(IntPtr.Zero, mainThread);
                    if (hwndDlg != IntPtr.Zero)
                    {
                        hwndTree = FindWindowEx(hwndDlg, IntPtr.Zero, "SysTreeView32", null);
                        if (hwndTree != IntPtr.Zero) break;
                    }
                }
                // TVGN_CARET asks for the currently selected item, and that item handle is then
                // passed as lParam to TVM_ENSUREVISIBLE.
                IntPtr hitem = SendMessage(hwndTree, TVM_GETNEXTITEM, (IntPtr) TVGN_CARET, IntPtr.Zero);
                SendMessage(hwndTree, TVM_ENSUREVISIBLE, IntPtr.Zero, hitem);
            });
            // The thread is marked as background so that polling cannot keep the process alive.
            thread.IsBackground = true;
            thread.Start();

            // open dialog
            DialogResult result = dialog.ShowDialog(parent);

            // abort thread
            if (thread.IsAlive)
            {
                thread.Abort();
            }

            return result;
        }

        /// <summary>
        /// Walks the top-level #32770 windows one after another, each search starting after the
        /// previous match, until one belongs to threadId, and then returns its SHBrowseForFolder
        /// child. A result of IntPtr.Zero means nothing was found yet.
        /// </summary>
        private static IntPtr GetDialogWindow(IntPtr parent, uint threadId)
        {
            // get dialog for parent
            IntPtr dialog = (parent == IntPtr.Zero) ? FindWindow("#32770", null) : FindWindowEx(IntPtr.Zero, parent, "#32770", null);

            // no more dialogs to search
            if (dialog == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            // check thread
            if (GetWindowThreadProcessId(dialog, IntPtr.Zero) == threadId)
            {
                return FindWindowEx(dialog, IntPtr.Zero, "SHBrowseForFolder ShellNameSpace Control", null);
            }

            // search child window
            return GetDialogWindow(dialog, threadId);
        }

    }
}
