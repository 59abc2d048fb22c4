using System.Collections.Generic;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Generic license request, Can be used for entire ILicence (Invoke) interface.
    /// </summary>
    public class GenericLicenseRequest : RequestCommandBase
    {
        /// <summary>
        /// Method name
        /// </summary>
        public string MethodName { set; get; }
        /// <summary>
        /// Method parameters
        /// </summary>
        public Dictionary<string, object> Parameters{set; get; }
    }
}
