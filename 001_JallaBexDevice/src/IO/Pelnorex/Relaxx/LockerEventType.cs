namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    /// <summary>
    /// The event of a locker event notification.
    /// </summary>
    public enum LockerEventType
    {
        Opened,
        Closed
    }
}
