namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A vending device that the server starts for a card.
    /// </summary>
    public interface IVendingDevice : IDevice
    {
        void StartVending(string cardNumber);
    }
}
