using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get Licences Response
    /// </summary>
    [Serializable]
    public class GetLicencesResponse : ResponseCommandBase
    {
        /// <summary>
        /// Sting array contains all licences
        /// </summary>
        public string[] Licenses { get; set; }
    }
}
