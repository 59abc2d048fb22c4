namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    /// <summary>
    /// The state of a locker controller's control channel; the device manager only logs it.
    /// </summary>
    public enum ControlChannelState
    {
        Disconnected,
        Connected
    }
}
