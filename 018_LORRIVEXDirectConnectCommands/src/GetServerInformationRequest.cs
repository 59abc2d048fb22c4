using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get Server Information
    /// </summary>
    [Serializable]
    public class GetServerInformationRequest : RequestCommandBase
    {
    }
}
