using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Request for adding activation
    /// </summary>
    [Serializable]
    public class AddActivationRequest : RequestCommandBase
    {
        /// <summary>
        /// Licence code for the licenced adapter
        /// </summary>
        public string LicenceCode { get; set; }

        /// <summary>
        /// Hardware Id to which lincence is bound
        /// </summary>
        public string HardwareId { get; set; }

        /// <summary>
        /// Activation code
        /// </summary>
        public string ActivationCode { get; set; }
    }
}
