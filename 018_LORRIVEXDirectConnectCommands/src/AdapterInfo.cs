using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Installed and Licenced Direct Adapters's General And Terminal Configuration Help text
    /// On "Direct Connect - Settings Configurator" 
    /// </summary>
    [Serializable]
    public class AdapterInfo
    {
        /// <summary>
        /// Name (The name must match the adapter's actual class name.)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// This should provide a simple description of each configuration item
        /// </summary>
        public string GeneralConfigurationHelpText { get; set; }

        /// <summary>
        /// This should provide a simple description of each configuration item
        /// </summary>
        public string TerminalConfigurationHelpText { get; set; }

        /// <summary>
        /// Returns the displayed name
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // List controls show the adapter name through this; a null Name yields null text.
            return Name;
        }
    }
}
