using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to add licence request
    /// </summary>
    [Serializable]
    public class AddLicenceResponse : ResponseCommandBase
    {
        /// <summary>
        /// True if licence was added successfully, False otherwise.
        /// </summary>
        public bool Result { get; set; }
    }
}
