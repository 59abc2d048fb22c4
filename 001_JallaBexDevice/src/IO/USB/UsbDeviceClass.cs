namespace JallaBex.Device.IO.USB
{
    /// <summary>
    /// USB-IF class code, as found in bInterfaceClass of an interface descriptor. No code names a
    /// member yet; a caller casts the class code.
    /// </summary>
    public enum UsbDeviceClass : byte
    {
    }
}
