namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A cash drawer that server commands open.
    /// </summary>
    public interface ICashDrawerDevice : IDevice
    {
        void OpenCashDrawer(OpenCashDrawerCommand command);
    }
}
