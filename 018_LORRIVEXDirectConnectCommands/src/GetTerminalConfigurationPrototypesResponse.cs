using System;
using System.Collections.Generic;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to return configurations based on requested driver name.
    /// </summary>
    [Serializable]
    public class GetTerminalConfigurationPrototypesResponse : ResponseCommandBase
    {
        /// <summary>
        /// The returning dictionary of configurations and potential lists of enumaration
        /// values.
        /// </summary>
        public Dictionary<String, String> TerminalPrototypes { get; set; }
    }
}
