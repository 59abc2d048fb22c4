namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A device that loads the benefits of its customers from the server.
    /// </summary>
    public interface IBenefitDevice : IDevice
    {
        bool UpdateBenefits(Command command);
    }
}
