using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get journal entries request
    /// </summary>
    [Serializable]
    public class GetJournalEntriesRequest : RequestCommandBase
    {
        /// <summary>
        /// Journal name
        /// </summary>
        public string JournalName { get; set; }
    }
}
