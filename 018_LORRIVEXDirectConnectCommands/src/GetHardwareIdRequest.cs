using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get Hardware ID request
    /// </summary>
    [Serializable]
    public class GetHardwareIdRequest : RequestCommandBase
    {
    }
}
