/*
 * Tracks registered tool strips through weak references, so registering one does not keep it
 * alive. On an activation message, or when the application loses activation, it hides every strip
 * that is still alive. Register and Unregister also drop entries whose targets have been
 * collected.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JallaBex.UI.Support
{

    /// <summary>
    /// Manages method called on WnProc windows messages for context menus.
    /// </summary>
    public static class ContextMenuManager
    {
        private const int TRUE = 1;
        private const int FALSE = 0;
        private const int WM_ACTIVATE = 0x06;
        private const int WM_ACTIVATEAPP = 0x1C;

        private static readonly List<WeakReference> toolStrips = new List<WeakReference>();

        public static void Register(ToolStrip item)
        {
            toolStrips.Add(new WeakReference(item));
            PurgeDeadReferences();
        }

        public static void Unregister(ToolStrip item)
        {
            toolStrips.RemoveAll(x => x.Target == item);
            PurgeDeadReferences();
        }

        internal static void WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            // WM_ACTIVATEAPP with wParam 0 marks the application being deactivated, while
            // WM_ACTIVATE hides the strips whatever its wParam.
            if (msg == WM_ACTIVATE || (msg == WM_ACTIVATEAPP && (int)wParam == FALSE))
            {
                toolStrips.ForEach(x => Close((ToolStrip)x.Target));
            }
        }

        private static void Close(ToolStrip item)
        {
            // The target is null once the strip has been collected, so entries that have not been
            // purged yet are skipped here.
            if (item != null)
            {
                item.Visible = false;
            }
        }

        private static void PurgeDeadReferences()
        {
            toolStrips.RemoveAll(x => x.Target == null);
        }

    }
}
