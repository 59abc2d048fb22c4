using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get Hardware ID response
    /// </summary>
    [Serializable]
    public class GetHardwareIdResponse : ResponseCommandBase
    {
        /// <summary>
        /// Hardware Id
        /// </summary>
        public string HardwareId { get; set; }
    }
}
