using System;
using LORRIVEX.Framework.Licencing;

namespace LORRIVEX.Direct.Connect.Commands.Licensing
{
    /// <summary>
    /// Get Date
    /// </summary>
    [Serializable]
    public class GetRuntimeDateRequest : RequestCommandBase
    {
        /// <summary>
        /// Know Licence Runtime dates.
        /// </summary>
        public RuntimeDate DateType { get; set; }
    }
}
