using System;
using LORRIVEX.Framework.Licencing;

namespace LORRIVEX.Direct.Connect.Commands.Licensing
{
    /// <summary>
    /// Set Date
    /// </summary>
    [Serializable]
    public class SetRuntimeDateRequest : RequestCommandBase
    {
        /// <summary>
        /// Know Licence Runtime dates.
        /// </summary>
        public RuntimeDate DateType { get; set; }
        
        /// <summary> 
        /// date
        /// </summary>
        public DateTime Date { get; set; }
    }
}
