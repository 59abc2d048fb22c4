namespace JallaBex.Device.IO.USB
{
    /// <summary>
    /// Direction bit (bit 7) of a USB endpoint address.
    /// </summary>
    public enum UsbPipeDirection : byte
    {
        In = 0x80,
        Out = 0x00
    }
}
