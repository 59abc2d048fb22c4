namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A device that the server can have initialized again.
    /// </summary>
    public interface IInitializingDevice : IDevice
    {
        bool Initialize(Command command);
    }
}
