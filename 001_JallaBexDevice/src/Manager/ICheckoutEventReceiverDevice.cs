namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A device that is told when a customer checks out.
    /// </summary>
    public interface ICheckoutEventReceiverDevice : IDevice
    {
        void OnCheckoutEvent(CheckoutEventCommand command);
    }
}
