using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response to set adapter general configuration request
    /// </summary>
    [Serializable]
    public class SetAdapterGeneralConfigurationResponse : ResponseCommandBase
    {
    }
}
