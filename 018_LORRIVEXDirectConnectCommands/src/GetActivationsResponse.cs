using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Ger activations response
    /// </summary>
    [Serializable]
    public class GetActivationsResponse : ResponseCommandBase
    {
        /// <summary>
        /// Activations
        /// </summary>
        public string[] Activations { get; set; }
    }
}
