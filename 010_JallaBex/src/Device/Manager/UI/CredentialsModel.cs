using JallaBex.UI.Model;

namespace JallaBex.Device.Manager.UI
{
    /// <summary>
    /// Shared by the pages of the credentials wizard: the settings loaded when the window opened,
    /// and the URL that the advanced page hands back to the basic page.
    /// </summary>
    public class CredentialsModel : BaseModel
    {
        private string url;
        private Settings settings;

        public string Url
        {
            get { return url; }
            set { SetValue(ref url, value); }
        }

        public Settings Settings
        {
            get { return settings; }
            set { SetValue(ref settings, value); }
        }
    }
}
