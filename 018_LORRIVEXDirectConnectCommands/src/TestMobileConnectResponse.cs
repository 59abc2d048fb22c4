using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Test Mobile Connect Response
    /// </summary>
    [Serializable]
    public class TestMobileConnectResponse : ResponseCommandBase
    {
        /// <summary>
        /// True if mobile connect enabled, False , otherwise.
        /// </summary>
        public bool IsStarted { get; set; }

        /// <summary>
        /// Base url of Mobile Connect Web Site
        /// </summary>
        public string BaseUrl { get; set; }
    }
}
