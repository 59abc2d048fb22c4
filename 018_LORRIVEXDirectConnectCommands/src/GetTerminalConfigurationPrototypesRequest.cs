using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Generic request to get terminal configurations based on a supplied driver name.
    /// </summary>
    [Serializable]
    public class GetTerminalConfigurationPrototypesRequest : RequestCommandBase
    {
        /// <summary>
        /// Name of the adapter
        /// </summary>
        public string AdapterName { get; set; }
    }
}
