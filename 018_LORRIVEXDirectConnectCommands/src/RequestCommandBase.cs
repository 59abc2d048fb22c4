namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Request Command Base
    /// </summary>
    public class RequestCommandBase : InterfaceCommandBase
    {
    }
}
