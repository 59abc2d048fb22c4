using System;
using LORRIVEX.Framework.Licencing;

namespace LORRIVEX.Direct.Connect.Commands.Licensing
{
    /// <summary>
    /// Get Date
    /// </summary>
    [Serializable]
    public class GetRuntimeDateResponse : ResponseCommandBase
    {
        /// <summary>
        /// Result of the operation
        /// </summary>
        public bool Result { get; set; }

        /// <summary>
        /// date
        /// </summary>
        public DateTime Date { get; set; }
    }
}
