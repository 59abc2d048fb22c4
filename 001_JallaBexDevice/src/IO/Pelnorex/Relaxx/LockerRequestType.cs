namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    /// <summary>
    /// The request of a locker request that the locker server rejected.
    /// </summary>
    public enum LockerRequestType
    {
        Open,
        Close
    }
}
