/*
 * Drives a credentials wizard page whose inner flipper first takes a URL and then leads either to
 * a username-and-password login or to a token login. A name query parameter in the URL selects the
 * password path across three flipper steps. A token parameter, or a token kept from saved
 * settings, selects a two-step path that ends in authentication. Initialize fills the URL box from
 * the model or its settings, both on load and whenever the surrounding pager changes page. The
 * Advanced button stores a trimmed URL in the model and moves that pager on, and errors are
 * reported through the parent credentials window.
 */
using JallaBex.UI.Support;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace JallaBex.Device.Manager.UI.Pages
{
    /// <summary>
    /// Login page for the wizard
    /// </summary>
    public partial class BasicSetupPage : UserControl, IWizardPage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BasicSetupPage()
        {
            InitializeComponent();

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // Languages are listed alphabetically by English name, whatever the current UI
                // language is.
                Culture.ItemsSource = Device.Manager.Resources.ResourceManager.GetSupportedCultures().OrderBy(culture => culture.EnglishName);
                // The current culture is reduced to its two-letter language, so a specific culture
                // such as de-DE selects the neutral de entry.
                Culture.SelectedItem = CultureInfo.GetCultureInfo(JallaBex.Resources.BaseResourceManager<Device.Manager.Resources.Strings>.CurrentCulture.TwoLetterISOLanguageName);
            }
        }

        /// <summary>
        /// Base URL without its query, set on flipper step 0 and passed to Login or Authenticate.
        /// </summary>
        private string Domain { get; set; }

        /// <summary>
        /// Non-null only on the password path; NextLabel relies on this to decide which flipper
        /// index is the final step.
        /// </summary>
        private string Username { get; set; }

        /// <summary>
        /// Token for the token path, taken from saved settings by Initialize or from the URL's
        /// token parameter.
        /// </summary>
        private string AccessToken { get; set; }

        #region Control - Overrides

        /// <summary>
        /// A URL already in the model wins and leaves the token untouched. Otherwise saved settings
        /// rebuild it: a label becomes the name parameter and clears the token, while a stored
        /// token leaves only the domain in the box. With a domain but neither label nor token, the
        /// box keeps its current text.
        /// </summary>
        private void Initialize()
        {
            if (!string.IsNullOrEmpty(Model.Url))
            {
                Url.Text = Model.Url;
                return;
            }

            var settings = Model.Settings;

            if (!string.IsNullOrEmpty(settings.Domain))
            {
                if (!string.IsNullOrEmpty(settings.Label))
                {
                    Url.Text = string.Format("{0}?name={1}", settings.Domain, settings.Label);

                    AccessToken = null;
                }
                else if(!string.IsNullOrEmpty(settings.AccessToken))
                {
                    Url.Text = settings.Domain;

                    AccessToken = settings.AccessToken;
                }
            }
        }

        #endregion
        #region Events

        private void Culture_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Sets the culture on the shared resource manager type, not only for this page.
            JallaBex.Resources.BaseResourceManager<Device.Manager.Resources.Strings>.CurrentCulture = (CultureInfo)Culture.SelectedItem;
        }

        /// <summary>
        /// 
        /// Advanced
        /// 
        ///</summary>
        private void ButtonAdvanced_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Keeps only the path part and the name parameter, so a URL ending in
                // ?name=bob&token=x is stored as its path plus ?name=bob. Without a name value, or
                // when the text is not an absolute URI, the text is stored unchanged.
                var uri = new Uri(Url.Text);

                var uriPath = uri.GetLeftPart(UriPartial.Path);
                var parameters = HttpUtility.ParseQueryString(uri.Query);

                string name;
                if (TryGetValue(parameters, "name", out name) && !string.IsNullOrEmpty(name))
                {
                    Model.Url = string.Format("{0}?name={1}", uriPath, name);
                }
                else
                {
                    Model.Url = Url.Text;
                }
            }
            catch
            {
                Model.Url = Url.Text;
            }

            // Advances the outer pager rather than the inner flipper, clearing any earlier error
            // first.
            var pager = this.FindParent<JallaBex.UI.Controls.MagicPager>();

            pager.FindParent<WindowCredentials>().ErrorMessage = null;
            pager.ShowNext();
        }

        private void Flipper_BeforeChange(object sender, EventArgs e)
        {
            // Flipper transitions are forwarded to the credentials window.
            this.FindParent<WindowCredentials>().OnBeforeChange();
        }

        private void Flipper_AfterChange(object sender, EventArgs e)
        {
            this.FindParent<WindowCredentials>().OnAfterChange();
        }

        private void Parent_BeforeChange(object sender, EventArgs e)
        {
            // Reloads the URL box whenever the pager changes page, unless this page raised the
            // event itself.
            if (!ReferenceEquals(sender, this))
            {
                Initialize();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // Subscribed here rather than in the constructor because the parent pager is found
                // by walking up from this control, which needs it attached.
                this.FindParent<JallaBex.UI.Controls.MagicPager>().BeforeChange += Parent_BeforeChange;

                Initialize();
            }
        }

        #endregion

        #region IWizardPage

        public CredentialsModel Model
        {
            get
            {
                // Throws InvalidCastException if DataContext holds another type, and returns null
                // while it is unset.
                return (CredentialsModel)DataContext;
            }
        }

        public Action NextAction
        {
            get
            {
                // The lambda is async but exposed as an Action, so the caller gets no task to
                // await; login and authentication failures are handled inside.
                return new Action(async () =>
                    {
                        var window = this.FindParent<WindowCredentials>();

                        window.ErrorMessage = null;

                        // Step 0 parses the URL. A name parameter selects the password path (steps
                        // 0, 1, 2); otherwise a token is required and the token path uses steps 0
                        // and 1.
                        if (this.Flipper.SelectedIndex == 0)
                        {
                            try
                            {
                                Uri uri = new Uri(this.Url.Text);
                                NameValueCollection parameters = HttpUtility.ParseQueryString(uri.Query);

                                Domain = uri.GetLeftPart(UriPartial.Path);

                                string name;
                                // The key's presence alone picks this path: the password page is
                                // shown and the flipper moves to step 1.
                                if (TryGetValue(parameters, "name", out name))
                                {
                                    AccessToken = null;
                                    Username = name;
                                    PagePassword.Visibility = Visibility.Visible;
                                    this.Flipper.ShowNext();
                                    return;
                                }

                                string token;
                                // A token in the URL replaces one loaded from settings; without it
                                // the earlier value is kept.
                                if (TryGetValue(parameters, "token", out token))
                                {
                                    AccessToken = token;
                                }

                                if (string.IsNullOrEmpty(AccessToken))
                                {
                                    // Caught just below, so a missing token shows the same URL
                                    // validation message as an unparsable URL.
                                    throw new InvalidOperationException("Missing token!");
                                }

                                Username = null;
                                PagePassword.Visibility = Visibility.Collapsed;
                                this.Flipper.ShowNext();
                            }
                            catch (Exception)
                            {
                                window.ErrorMessage = string.Format(Device.Manager.Resources.Strings.CommonsValidationUrl, Url.Text);
                            }
                        }
                        else if (!string.IsNullOrEmpty(Username))
                        {
                            // On the password path, step 1 only advances and step 2 logs in with
                            // the domain, username and secure password.
                            if (this.Flipper.SelectedIndex == 1)
                            {
                                this.Flipper.ShowNext();
                            }
                            else if (this.Flipper.SelectedIndex == 2)
                            {
                                // Login

                                try
                                {
                                    if (!await window.Login(Domain, Username, this.Password.SecurePassword))
                                    {
                                        // A false result is turned into an exception so that both
                                        // kinds of failure share the handler that returns to step
                                        // 0.
                                        throw new Exception();
                                    }
                                }
                                catch
                                {
                                    window.ErrorMessage = "Unable to authenticate";

                                    this.Flipper.Show(0);
                                }
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(AccessToken))
                            {
                                if (this.Flipper.SelectedIndex == 1)
                                {
                                    // Authenticate

                                    try
                                    {
                                        // On the token path, step 1 authenticates; a failure
                                        // resets the flipper to step 0 with a message.
                                        if(!await window.Authenticate(Domain, AccessToken))
                                        {
                                            throw new Exception();
                                        }
                                    }
                                    catch
                                    {
                                        window.ErrorMessage = "Unable to authenticate";

                                        this.Flipper.Show(0);
                                    }
                                }
                            }
                        }
                    });
            }
        }

        public string NextLabel
        {
            get
            {
                // The final step is index 2 on the password path and 1 otherwise; for example,
                // index 1 with Username null gives CommonsSave.
                if (this.Flipper.SelectedIndex == (Username != null ? 2 : 1))
                {
                    return "CommonsSave";
                }

                return "CommonsForward";
            }
        }

        public Boolean NextEnabled
        {
            get
            {
                // Next stays available; the input checks happen inside NextAction.
                return true;
            }
        }

        public Action PrevAction
        {
            get
            {
                return new Action(() =>
                {
                    // This guard keeps step 0 from moving back, the same condition PrevEnabled
                    // reports.
                    if (this.Flipper.SelectedIndex >= 1)
                    {
                        this.Flipper.ShowPrevious();
                    }
                });
            }
        }

        public string PrevLabel
        {
            get
            {
                return "CommonsBackward";
            }
        }

        public Boolean PrevEnabled
        {
            get
            {
                return this.Flipper.SelectedIndex > 0;
            }
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Get returns null for a missing key and joins repeated keys with commas, so
        /// name=a&amp;name=b yields a,b. An empty value such as name= still counts as present.
        /// </summary>
        private static bool TryGetValue(NameValueCollection parameters, string key, out string result)
        {
            result = parameters.Get(key);

            return result != null;
        }

        #endregion
    }
}
