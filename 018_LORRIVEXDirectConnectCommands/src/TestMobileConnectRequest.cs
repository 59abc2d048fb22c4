using System;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Test Mobile Connect
    /// </summary>
    [Serializable]
    public class TestMobileConnectRequest : RequestCommandBase
    {
        /* No unique attributes */
    }
}
