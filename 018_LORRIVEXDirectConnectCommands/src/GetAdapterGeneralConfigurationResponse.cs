using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to get adapter general configuration request
    /// </summary>
    [Serializable]
    public class GetAdapterGeneralConfigurationResponse : ResponseCommandBase
    {
        /// <summary>
        /// The response configuration
        /// </summary>
        public string ConfigurationText { get; set; }
    }
}
