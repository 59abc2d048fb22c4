using System.Drawing;
using System.Windows.Forms;
using JallaBex.UI.Support;

namespace JallaBex.UI.Controls
{
  /// <summary>
  /// Context menu with a default item, drawn bold as in a native menu. The menu registers with
  /// ContextMenuManager, so it closes when a MagicWindow is activated or the application loses
  /// activation.
  /// </summary>
  public class MagicContextMenu : ContextMenuStrip
  {
    private ToolStripItem defaultItem;

    public MagicContextMenu()
    {
      ContextMenuManager.Register(this);
    }

    /// <summary>
    /// The item that stands for the whole menu, for example on a double click of its tray icon.
    /// </summary>
    public ToolStripItem DefaultItem
    {
      get { return defaultItem; }
      set
      {
        defaultItem = value;
        if (defaultItem != null)
          defaultItem.Font = new Font(defaultItem.Font, FontStyle.Bold);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        ContextMenuManager.Unregister(this);
      base.Dispose(disposing);
    }
  }
}
