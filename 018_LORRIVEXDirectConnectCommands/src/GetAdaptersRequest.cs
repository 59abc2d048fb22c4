using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get adapters request. (All Installed and Licenced Adapters)
    /// </summary>
    [Serializable]
    public class GetAdaptersRequest : RequestCommandBase
    {
    }
}
