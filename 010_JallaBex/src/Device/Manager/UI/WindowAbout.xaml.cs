using JallaBex.Device.Manager.Resources;
using JallaBex.UI.Controls;

namespace JallaBex.Device.Manager.UI
{
    /// <summary>
    /// Product, version, copyright and where to find support.
    /// </summary>
    public partial class WindowAbout : MagicWindow
    {
        public WindowAbout()
        {
            InitializeComponent();

            Title = string.Format(Strings.DeviceManagerAbout, ApplicationInfo.ProductName);
        }
    }
}
