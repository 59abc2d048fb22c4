using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get terminal configuration request.
    /// </summary>
    [Serializable]
    public class GetAdapterTerminalConfigurationRequest : RequestCommandBase
    {
        /// <summary>
        /// Name of the adapter
        /// </summary>
        public string AdapterName { get; set; }
    }
}
