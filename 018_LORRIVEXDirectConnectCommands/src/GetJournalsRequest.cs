using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get journal request : All journals
    /// </summary>
    [Serializable]
    public class GetJournalsRequest : RequestCommandBase
    {
    }
}
