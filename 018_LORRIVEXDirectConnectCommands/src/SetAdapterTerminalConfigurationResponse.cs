using System;
namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to set adapter terminal configuration request
    /// </summary>
    [Serializable]
    public class SetAdapterTerminalConfigurationResponse : ResponseCommandBase
    {
    }
}
