using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get log file response
    /// </summary>
    [Serializable]
    public class GetLogFileResponse : ResponseCommandBase
    {
        /// <summary>
        /// Log file Contents
        /// </summary>
        public byte[] FileContents { get; set; }
    }
}
