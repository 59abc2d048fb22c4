namespace JallaBex.Device.Manager
{
    /// <summary>
    /// A device that reads, writes and resets the locker data on a card.
    /// </summary>
    public interface ILockerInfoDevice : IDevice
    {
        void ReadLockerInfo(LockerInfoCommand command);

        void WriteLockerInfo(LockerInfoCommand command);

        void ResetLockerInfo(LockerInfoCommand command);
    }
}
