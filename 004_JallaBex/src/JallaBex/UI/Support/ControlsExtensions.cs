/*
 * Moves keyboard focus into a TextBox, either placing the caret at a given index or after the last
 * character.
 */
using System.Windows.Controls;

namespace JallaBex.UI.Support
{
    public static class ControlsExtensions
    {

        public static void Focus(this TextBox control, int index)
        {
            control.CaretIndex = index;
            control.Focus();
        }

        public static void FocusEnd(this TextBox control)
        {
            string text = control.Text;

            // A null Text falls back to plain focus without moving the caret.
            if (text != null)
            {
                control.Focus(text.Length);
            }
            else
            {
                control.Focus();
            }
        }

    }
}
