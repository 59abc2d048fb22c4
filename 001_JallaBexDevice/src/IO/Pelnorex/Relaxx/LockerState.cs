namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    /// <summary>
    /// A locker's state as the locker server reports it.
    /// </summary>
    public enum LockerState
    {
        Free,
        InUse,
        InUseAndExpired
    }
}
