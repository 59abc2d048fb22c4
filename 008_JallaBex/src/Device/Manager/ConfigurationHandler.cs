/*
 * Stores the device manager's settings as a custom configuration section named "Settings" in
 * mapped config files under the application data paths. Load opens those files at the per-user
 * roaming-and-local level, reuses the section or creates and saves a new one, and attaches the
 * opened configuration so Save can write it back. Properties read through GetValue, which falls
 * back to a default on null or on failed conversion, and write through SetValue, which stores
 * enums by name and turns null references into null entries. Password, access token and token type
 * pass through Encrypt on set and Decrypt on get. Save works only on an instance returned by Load,
 * because only Load sets the configuration field.
 */
using JallaBex.Support;
using System;
using System.Configuration;
using System.Security;


namespace JallaBex.Device.Manager
{
    public class ConfigurationHandler : ConfigurationSection
    {
        private const string KEY_ACCESS_TOKEN = "AccessToken";
        private const string KEY_CULTURE = "Culture";
        private const string KEY_DOMAIN = "Domain";
        private const string KEY_ID = "Id";
        private const string KEY_LABEL = "Label";
        private const string KEY_PASSWORD = "Password";
        private const string KEY_QRCODE_FORMAT = "QrcodeFormat";
        private const string KEY_TOKEN_TYPE = "TokenType";
        private const string SECTION_NAME = "Settings";

        /// <summary>
        /// The configuration the section was loaded from, which Save writes back; it is the
        /// section's CurrentConfiguration, which Mono's System.Configuration does not implement.
        /// </summary>
        private System.Configuration.Configuration configuration;


        /// <summary>
        /// Registers all eight properties. Every property except Id has a null default. An unset Id
        /// attribute reads back through the indexer as -1, not null.
        /// </summary>
        public ConfigurationHandler()
        {
            Properties.Add(new ConfigurationProperty(KEY_ID, typeof(long), -1L));
            Properties.Add(new ConfigurationProperty(KEY_LABEL, typeof(string), null));
            Properties.Add(new ConfigurationProperty(KEY_PASSWORD, typeof(string), null));
            Properties.Add(new ConfigurationProperty(KEY_DOMAIN, typeof(string), null));
            Properties.Add(new ConfigurationProperty(KEY_ACCESS_TOKEN, typeof(string), null));
            Properties.Add(new ConfigurationProperty(KEY_TOKEN_TYPE, typeof(string), null));
            Properties.Add(new ConfigurationProperty(KEY_CULTURE, typeof(string), null));
            Properties.Add(new ConfigurationProperty(KEY_QRCODE_FORMAT, typeof(string), null));
        }


        public long Id
        {
            // A missing Id yields the registered default of -1, so the 0 fallback applies only
            // when conversion throws. For example, "abc" stored as Id reads as 0.
            get { return GetValue(KEY_ID, 0L); }
            set { SetValue(KEY_ID, value); }
        }

        public string Label
        {
            get { return GetValue<string>(KEY_LABEL); }
            set { SetValue(KEY_LABEL, value); }
        }

        public SecureString Password
        {
            get { return GetStringDectypted(KEY_PASSWORD); }
            set { SetValue(KEY_PASSWORD, value.Encrypt()); }
        }

        public string Domain
        {
            get { return GetValue<string>(KEY_DOMAIN); }
            set { SetValue(KEY_DOMAIN, value); }
        }

        public SecureString AccessToken
        {
            get { return GetStringDectypted(KEY_ACCESS_TOKEN); }
            set { SetValue(KEY_ACCESS_TOKEN, value.Encrypt()); }
        }

        public SecureString TokenType
        {
            get { return GetStringDectypted(KEY_TOKEN_TYPE); }
            set { SetValue(KEY_TOKEN_TYPE, value.Encrypt()); }
        }

        public string Culture
        {
            get { return GetValue<string>(KEY_CULTURE); }
            set { SetValue(KEY_CULTURE, value); }
        }

        public JallaBex.Device.API.QrcodeFormat QrcodeFormat
        {
            // The property is registered as a string, so the stored value is an enum name and is
            // parsed in GetValue's enum branch. A missing or unparsable name returns Csv.
            get { return GetValue(KEY_QRCODE_FORMAT, JallaBex.Device.API.QrcodeFormat.Csv); }
            set { SetValue(KEY_QRCODE_FORMAT, value); }
        }


        public static ConfigurationHandler Load()
        {
            var configurationFileMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = PathUtils.Combine(StorageManager.AppDataPath, "App.config"),
                RoamingUserConfigFilename = PathUtils.Combine(StorageManager.AppDataPath, "User.config"),
                LocalUserConfigFilename = PathUtils.Combine(StorageManager.CommonApplicationData, "User.config")
            };

            // Try open configuration
            System.Configuration.Configuration configuration = null;
            try
            {
                // PerUserRoamingAndLocal merges the application file, the roaming user file and
                // the local user file mapped above.
                configuration = ConfigurationManager.OpenMappedExeConfiguration(configurationFileMap, ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException ex)
            {
                // Only the inner exception of the configuration error is kept as the cause of the
                // new exception.
                throw new Exception("Unable to open 'User.config', the file may be corrupt.", ex.InnerException);
            }

            // Load configuration-section
            var section = configuration.GetSection(SECTION_NAME) as ConfigurationHandler;
            // The as-cast also gives null when a section of another type is registered under the
            // name. The new section's MachineToLocalUser setting lets it be defined in the
            // user-level files this configuration was opened at.
            if (section == null)
            {
                
                // Create new configuration-section
                section = new ConfigurationHandler
                {
                    SectionInformation =
                    {
                        AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser
                    }
                };


                // Save new configuration-section
                configuration.Sections.Add(SECTION_NAME, section);
                // Saved at once so the file holds the new section for later Save calls.
                configuration.Save();
            }

            // Set on both paths, so a section that was found and a section that was newly created
            // can each be saved.
            section.configuration = configuration;

            return section;
        }


        public override bool IsReadOnly()
        {
            // Reports the section as writable, so the indexer assignments in SetValue are
            // accepted.
            return false;
        }

        public void Save()
        {
            configuration.Save();
        }

        private SecureString GetStringDectypted(string key)
        {
            try
            {
                // Any exception, including one from Decrypt or one caused by a missing value,
                // makes the getter return null rather than throw.
                return GetValue<string>(key).Decrypt();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the stored object when it already has type T. Otherwise it parses enums from
        /// their names and converts anything else with Convert.ChangeType.
        /// </summary>
        private T GetValue<T>(string key, T defaultValue = default(T))
        {
            try
            {
                var value = this[key];
                if (value == null)
                {
                    return defaultValue;
                }


                // Values assigned through SetValue keep their runtime type, for example a long Id,
                // so they are cast back without conversion.
                if (value is T)
                {
                    // Cast previously converted value
                    return (T)value;
                }
                else
                {
                    var type = typeof(T);
                    if (type.IsEnum)
                    {
                        return (T)(object)EnumUtils.Parse(type, (string)value);
                    }

                    // Handles values that arrive as text. For example, "42" read as a long becomes
                    // 42.
                    return (T)Convert.ChangeType(value, type);
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        private void SetValue<T>(string key, T value)
        {
            var type = typeof(T);
            if (type.IsEnum)
            {
                // Enums are stored as their names, which GetValue parses back through
                // EnumUtils.Parse.
                this[key] = EnumUtils.GetName(type, value);
                return;
            }

            // Value types are always stored, even at their default, so an Id of 0 is saved as 0.
            // Reference types are stored only when they are non-null.
            if (type.IsValueType || !Equals(value, default(T)))
            {
                this[key] = value;
                return;
            }
            this[key] = null;
        }
    }
}
