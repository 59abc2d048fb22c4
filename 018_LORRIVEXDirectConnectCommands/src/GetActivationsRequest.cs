using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get activations request
    /// </summary>
    [Serializable]
    public class GetActivationsRequest : RequestCommandBase
    {

    }
}
