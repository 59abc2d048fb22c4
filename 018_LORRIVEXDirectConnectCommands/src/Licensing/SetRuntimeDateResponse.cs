using System;

namespace LORRIVEX.Direct.Connect.Commands.Licensing
{
    /// <summary>
    /// Set Date
    /// </summary>
    [Serializable]
    public class SetRuntimeDateResponse : ResponseCommandBase
    {
        /// <summary>
        /// Result of the operation
        /// </summary>
        public bool Result { get; set; }
    }
}
