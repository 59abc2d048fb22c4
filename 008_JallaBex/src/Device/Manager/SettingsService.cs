/*
 * Copies settings between a Settings object and the ConfigurationHandler that was loaded once at
 * construction. Load reads every property, Save writes every property and then persists them in a
 * single call, and SetCulture changes the active resource culture and stores its name.
 */
using JallaBex.Device.Manager.Resources;
using JallaBex.Support;
using System.Globalization;


namespace JallaBex.Device.Manager
{
    public class SettingsService : ISettingsService
    {
        private readonly ConfigurationHandler handler;


        public SettingsService()
        {
            // Exceptions from opening the configuration surface here, when the service is
            // constructed.
            handler = ConfigurationHandler.Load();
        }


        public Settings Load()
        {
            return new Settings
            {
                Id = handler.Id,
                Domain = handler.Domain,
                Culture = handler.Culture,
                QrcodeFormat = handler.QrcodeFormat,
                AccessToken = handler.AccessToken.Unwrap(),
                TokenType = handler.TokenType.Unwrap(),
                Password = handler.Password.Unwrap(),
                Label = handler.Label
            };
        }

        public void Save(Settings settings)
        {
            handler.Id = settings.Id;
            handler.Domain = settings.Domain;
            handler.Culture = settings.Culture;
            handler.QrcodeFormat = settings.QrcodeFormat;
            handler.AccessToken = settings.AccessToken.ToSecureString();
            handler.TokenType = settings.TokenType.ToSecureString();
            handler.Password = settings.Password?.ToSecureString();
            handler.Label = settings.Label;
            // All properties are assigned before one Save, so the file is written once per call.
            handler.Save();
        }

        public void SetCulture(string name)
        {
            // GetCultureInfo throws for an unknown name before anything is assigned, so the stored
            // culture stays unchanged in that case.
            ResourceManager.CurrentCulture = CultureInfo.GetCultureInfo(name);
            handler.Culture = name;
            handler.Save();
        }
    }
}
