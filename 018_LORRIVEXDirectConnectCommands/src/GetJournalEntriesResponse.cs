using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to get journal entries request
    /// </summary>
    [Serializable]
    public class GetJournalEntriesResponse : ResponseCommandBase
    {
        /// <summary>
        /// Contents of journals
        /// </summary>
        public string[] JournalEntries { get; set; }
    }
}
