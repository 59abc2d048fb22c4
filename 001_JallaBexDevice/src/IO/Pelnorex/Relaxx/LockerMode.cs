namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    /// <summary>
    /// A locker's mode as the locker server reports it; the device manager only passes it on.
    /// </summary>
    public enum LockerMode
    {
    }
}
