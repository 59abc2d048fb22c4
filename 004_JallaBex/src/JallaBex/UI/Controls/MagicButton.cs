using System.Windows.Controls;

namespace JallaBex.UI.Controls
{
  /// <summary>
  /// Button of the JallaBex windows (002's setup window); a plain Button.
  /// </summary>
  public class MagicButton : Button
  {
  }
}
