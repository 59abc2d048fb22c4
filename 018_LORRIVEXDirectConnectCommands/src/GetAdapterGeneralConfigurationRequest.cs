using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get general configuration request.
    /// </summary>
    [Serializable]
    public class GetAdapterGeneralConfigurationRequest : RequestCommandBase
    {
        /// <summary>
        /// Name of the adapter
        /// </summary>
        public string AdapterName { get; set; }
    }
}
