using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// A generic licence response
    /// </summary>
    public class GenericLicenseResponse : ResponseCommandBase
    {
        /// <summary>
        /// Method return value, if applicable.
        /// </summary>
        public object ReturnValue { set; get; }
        /// <summary>
        /// Exception message if any.
        /// </summary>
        public string ExceptionMessage { set; get; }
    }
}
