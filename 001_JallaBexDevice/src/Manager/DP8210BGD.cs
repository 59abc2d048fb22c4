/*
 * Splits the bytes collected in the inherited buffer into carriage-return-terminated ASCII frames
 * and sorts each frame into a QR code, a numeric card number or an unrecognised code. Process
 * consumes every complete frame currently buffered and leaves a trailing partial frame for a later
 * call. Any exception ends the loop and is logged, not rethrown.
 */
using System.Linq;
using System.Numerics;
using System.Text;
using log4net;
using JallaBex.Support;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Device.API;

namespace JallaBex.Device.Manager
{
    public static class CodeBlue
    {
        public class DP8210BGD : CardNumberDevice
        {
            private static readonly Encoding encoding = Encoding.ASCII;
            private const string FRAME_END = "\r";
            
            public DP8210BGD(IDeviceManagerService deviceManagerService, ISettingsService settingsService,
                EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }
            
            protected override void Process()
            {
                string data = null;
                try
                {
                    int index;
                    // Example: a buffer holding "123\r45" gives index 3 and frameLength 4, so
                    // "123\r" is removed and handled while "45" waits for its terminator. Each
                    // frame is removed before its handlers run, so a failing handler does not see
                    // it again.
                    while ((index = buffer.IndexOf(FRAME_END, encoding, out data, false)) != -1)
                    {
                        var frameLength = index + FRAME_END.Length;
                        var bytes = buffer.GetRange(0, frameLength).ToArray();
                        if (logger.IsVerboseEnabled())
                            logger.Verbose($"<< {bytes.ToHexString()}");
                        
                        buffer.RemoveRange(0, frameLength);

                        // The QR check runs first, so a frame that matches QrcodeFormat and is
                        // also numeric counts as a QR code.
                        if (data.IsQrcode(QrcodeFormat))
                        {
                            OnQrcodeDetected(data);
                            continue;
                        }

                        BigInteger number;
                        if (BigInteger.TryParse(data, out number))
                        {
                            // With leadingZeros false, "00123" parses to 123 and is reported as
                            // "123"; with leadingZeros true, the text is passed on as received.
                            var cardNumber = leadingZeros ? data : number.ToString();
                            OnCardNumberDetected(cardNumber);
                            continue;
                        }

                        // Verbose logging above has already recorded the bytes, so they are
                        // repeated at Warn only when Verbose is off. The text is still passed on
                        // as a QR code.
                        if (!logger.IsVerboseEnabled())
                            logger.Warn($"<< {bytes.ToHexString()}");
                        logger.Warn("Unhandled barcode format!");
                        OnQrcodeDetected(data);
                    }
                }
                catch (System.Exception e)
                {
                    logger.Error("Error processing message!", e);
                }
            }
        }
    }
}
