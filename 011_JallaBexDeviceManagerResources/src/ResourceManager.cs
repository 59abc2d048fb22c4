/*
 * Supplies this device manager's localized strings through the shared base resource manager, and
 * reports its supported UI cultures by discovering them at runtime, with a fixed list used if that
 * fails.
 */
using System.Globalization;

namespace JallaBex.Device.Manager.Resources {

    public class ResourceManager : JallaBex.Resources.BaseResourceManager<Strings> {

        /// <summary>
        /// Fallback set, used only when runtime discovery throws, so it must be kept in step with
        /// the translations actually shipped.
        /// </summary>
        private static CultureInfo[] supportedCultures = new []
            {
                CultureInfo.GetCultureInfo("en"), // Default (English)
                CultureInfo.GetCultureInfo("cs"), // Czech
                CultureInfo.GetCultureInfo("de"), // German
                CultureInfo.GetCultureInfo("es"), // Spanish
                CultureInfo.GetCultureInfo("fr"), // French
                CultureInfo.GetCultureInfo("hu"), // Hungarian
                CultureInfo.GetCultureInfo("it"), // Italian
                CultureInfo.GetCultureInfo("nl"), // Dutch
                CultureInfo.GetCultureInfo("pl"), // Polish
                CultureInfo.GetCultureInfo("ro"), // Romanian
                CultureInfo.GetCultureInfo("ru"), // Russian
                CultureInfo.GetCultureInfo("sl"), // Slovenian
                CultureInfo.GetCultureInfo("sv"), // Swedish
                CultureInfo.GetCultureInfo("tr")  // Turkish
            };

        public static System.Collections.Generic.IEnumerable<CultureInfo> GetSupportedCultures() {
            try {
                // English is passed in as the culture to discover from; any exception of any type
                // falls through to the fixed list.
                return JallaBex.Resources.BaseResourceManager.FindSupportedCultures(System.Globalization.CultureInfo.GetCultureInfo("en"));
            } catch {
                return supportedCultures;
            }
        }

        public override Strings GetStrings() {
            // Each call creates a new Strings instance rather than reusing one.
            return new Strings();
        }
    }

}
