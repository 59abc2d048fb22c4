using JallaBex.UI.Controls;
using System.Windows;

namespace JallaBex.Device.Manager.UI
{
    /// <summary>
    /// Tells that the device manager service cannot be reached. Asked as a dialog, its button
    /// answers true (keep waiting for the service) and its title bar's close button false.
    /// </summary>
    public partial class WindowService : MagicWindow
    {
        private bool dialog;

        public WindowService()
        {
            InitializeComponent();
        }

        public new bool? ShowDialog()
        {
            dialog = true;
            return base.ShowDialog();
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Only a window shown by ShowDialog takes a result. One shown by Show just closes, and
            // a caller waiting in WaitForResult reads null, which it takes as true.
            if (dialog)
            {
                DialogResult = true;
            }
            else
            {
                Close();
            }
        }
    }
}
