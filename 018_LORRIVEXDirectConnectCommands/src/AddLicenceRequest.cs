using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Request for adding licence
    /// </summary>
    [Serializable]
    public class AddLicenceRequest : RequestCommandBase
    {
        /// <summary>
        /// Licence code, for the licensed adapter
        /// </summary>
        public string LicenceCode { get; set; }
    }
}
