namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A device that is told when a customer checks in.
    /// </summary>
    public interface ICheckinEventReceiverDevice : IDevice
    {
        void OnCheckinEvent(CheckinEventCommand command);
    }
}
