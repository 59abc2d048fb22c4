using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Write adapters general configuration request
    /// </summary>
    [Serializable]
    public class SetAdapterGeneralConfigurationRequest : RequestCommandBase
    {
        /// <summary>
        /// Name of the adapter
        /// </summary>
        public string AdapterName { get; set; }
        /// <summary>
        /// Contents of configuration to write
        /// </summary>
        public string ConfigurationText { get; set; }
    }
}
