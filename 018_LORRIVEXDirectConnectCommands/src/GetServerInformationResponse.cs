using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Getservers information response
    /// </summary>
    [Serializable]
    public class GetServerInformationResponse : ResponseCommandBase
    {
        /// <summary>
        /// True if mobile connect is enabled
        /// </summary>
        public bool MobileConnectEnabled { get; set; }
    }
}
