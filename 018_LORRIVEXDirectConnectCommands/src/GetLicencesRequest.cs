using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get Licences Request
    /// </summary>
    [Serializable]
    public class GetLicencesRequest : RequestCommandBase
    {
    }
}
