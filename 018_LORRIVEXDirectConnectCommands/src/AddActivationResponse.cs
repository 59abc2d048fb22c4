using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to add activation request
    /// </summary>
    [Serializable]
    public class AddActivationResponse : ResponseCommandBase
    {
        /// <summary>
        /// True if actovation is added successfully, False otherwise.
        /// </summary>
        public bool Result { get; set; }
    }
}
