namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A locker system whose locker cards come from the server.
    /// </summary>
    public interface ILockerCardDevice : IDevice
    {
        void UpdateLockerCards();
    }
}
