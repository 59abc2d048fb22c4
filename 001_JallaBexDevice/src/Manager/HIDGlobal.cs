/*
 * Declares part of the static partial HIDGlobal class, holding one private ushort constant.
 */
namespace JallaBex.Device.Manager
{
    public static partial class HIDGlobal
    {
        private const ushort VID = 0x076B;
    }
}
