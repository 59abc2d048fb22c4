using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get log file request
    /// </summary>
    [Serializable]
    public class GetLogFileRequest : RequestCommandBase
    {
        /// <summary>
        /// Log file name
        /// </summary>
        public string Filename { get; set; }
    }
}
