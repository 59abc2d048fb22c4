using JallaBex.API;
using JallaBex.Device.Manager.Resources;
using JallaBex.Device.Manager.UI.Pages;
using JallaBex.Resources;
using JallaBex.UI.Controls;
using System;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using System.Windows;

namespace JallaBex.Device.Manager.UI
{
    /// <summary>
    /// Credentials wizard. The basic page takes the URL (with ?name= the password follows, with
    /// ?token= or a stored token not) and the language; its Advanced link shows the URL page.
    /// The buttons run the shown page's actions; the page calls Login or Authenticate on its last
    /// step.
    /// </summary>
    public partial class WindowCredentials : MagicWindow
    {
        private readonly ISettingsService settingsService;
        private readonly IAuthenticationService authenticationService;
        private readonly IDeviceManager deviceManager;

        public WindowCredentials(ISettingsService settingsService, IAuthenticationService authenticationService, IDeviceManager deviceManager)
        {
            this.settingsService = settingsService;
            this.authenticationService = authenticationService;
            this.deviceManager = deviceManager;

            InitializeComponent();

            // The pages read the stored settings from the model when they load.
            DataContext = new CredentialsModel { Settings = settingsService.Load() };
            UpdateButtons();
        }

        public string ErrorMessage
        {
            get { return Error.Text; }
            set
            {
                Error.Text = value;
                Error.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// No button works while a page slides.
        /// </summary>
        public void OnBeforeChange()
        {
            ButtonPrev.IsEnabled = false;
            ButtonNext.IsEnabled = false;
        }

        public void OnAfterChange()
        {
            UpdateButtons();
        }

        /// <summary>
        /// The service logs in and, when the credentials hold, stores the domain, label, password
        /// and token itself; the chosen language is saved here.
        /// </summary>
        public async Task<bool> Login(string domain, string username, SecureString password)
        {
            if (!await authenticationService.Login(username, new NetworkCredential(string.Empty, password).Password, domain))
            {
                return false;
            }
            await Save();
            return true;
        }

        /// <summary>
        /// The service checks the token and, when it holds, stores the domain and token itself.
        /// </summary>
        public async Task<bool> Authenticate(string domain, string accessToken)
        {
            if (!await authenticationService.VerifyToken(domain, accessToken))
            {
                return false;
            }
            await Save();
            return true;
        }

        /// <summary>
        /// Saves the language, restarts the device manager so it polls under the new credentials,
        /// and closes the window.
        /// </summary>
        private async Task Save()
        {
            var culture = BaseResourceManager<Strings>.CurrentCulture.Name;
            await Task.Run(() =>
            {
                settingsService.SetCulture(culture);
                deviceManager.Restart();
            });
            Close();
        }

        private void UpdateButtons()
        {
            var page = Wizard.SelectedItem as IWizardPage;
            if (page != null)
            {
                // The pages give resource keys as labels.
                ButtonPrev.Content = BaseResourceManager<Strings>.GetString(page.PrevLabel);
                ButtonPrev.IsEnabled = page.PrevEnabled;
                ButtonNext.Content = BaseResourceManager<Strings>.GetString(page.NextLabel);
                ButtonNext.IsEnabled = page.NextEnabled;
            }
            else
            {
                // The URL page only leads back.
                ButtonPrev.Content = Strings.CommonsBackward;
                ButtonPrev.IsEnabled = true;
                ButtonNext.IsEnabled = false;
            }
        }

        private void ButtonPrev_Click(object sender, RoutedEventArgs e)
        {
            var page = Wizard.SelectedItem as IWizardPage;
            if (page != null)
            {
                page.PrevAction();
            }
            else
            {
                Wizard.ShowPrevious();
            }
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            (Wizard.SelectedItem as IWizardPage)?.NextAction();
        }

        private void Wizard_BeforeChange(object sender, EventArgs e)
        {
            OnBeforeChange();
        }

        private void Wizard_AfterChange(object sender, EventArgs e)
        {
            OnAfterChange();
        }
    }
}
