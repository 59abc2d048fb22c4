namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A device that shows a text from the server.
    /// </summary>
    public interface IDisplayDevice : IDevice
    {
        void DisplayText(string text);
    }
}
