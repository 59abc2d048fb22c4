using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to get adapter terminal configuration request
    /// </summary>
    [Serializable]
    public class GetAdapterTerminalConfigurationResponse : ResponseCommandBase
    {
        /// <summary>
        /// The response configuration
        /// </summary>
        public string ConfigurationText { get; set; }
    }
}
