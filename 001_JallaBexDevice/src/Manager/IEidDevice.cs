namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A reader that reads an electronic identity card for the server.
    /// </summary>
    public interface IEidDevice : IDevice
    {
        void ReadEid(ReadEidCommand command);
    }
}
