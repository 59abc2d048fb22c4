using System;
using System.Collections.Generic;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to get journal request : All journals
    /// </summary>
    [Serializable]
    public class GetJournalsResponse : ResponseCommandBase
    {
        /// <summary>
        /// Journals
        /// </summary>
        public List<string> Journals { get; set; }
    }
}
