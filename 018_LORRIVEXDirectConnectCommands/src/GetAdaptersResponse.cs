using System;
using System.Collections.Generic;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to get adapters request
    /// </summary>
    [Serializable]
    public class GetAdaptersResponse : ResponseCommandBase
    {
        /// <summary>
        /// Supported adapter list
        /// </summary>
        public List<AdapterInfo> Adapters { get; set; }
    }
}
