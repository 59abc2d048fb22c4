namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A device with a relay that server commands switch.
    /// </summary>
    public interface IRelayDevice : IDevice
    {
        void ActivateRelay(ActivateRelayCommand command);

        void ReadRelayInfo(ReadRelayInfoCommand command);
    }
}
