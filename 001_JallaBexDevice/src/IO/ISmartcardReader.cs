/*
 * Sends an APDU command through a smart card reader and returns a byte array.
 */
using JallaBex.Device.IO.Smartcard;

namespace JallaBex.Device.IO
{
    public interface ISmartcardReader
    {
        byte[] Send(ApduCommand command);
    }
}
