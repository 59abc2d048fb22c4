using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// response of get hardware ids of all drives
    /// </summary>
    [Serializable]
    public class GetHardwareIDsOfAllDrivesResponse : ResponseCommandBase
    {
        /// <summary>
        /// Mass storage drive IDs 
        /// </summary>
        public string[] HardwareIDs { get; set; }
    }
}
