namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A device that switches according to the benefit usages on the server.
    /// </summary>
    public interface IBenefitUsageDevice : IDevice
    {
        bool UpdateBenefitUsages();
    }
}
