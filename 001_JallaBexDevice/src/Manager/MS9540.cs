/*
 * Reads CRLF-terminated frames from the buffer and reports each one as a card number or, when it
 * is not numeric, as a QR code. Process cuts complete frames and keeps any partial frame buffered
 * for the next call; ProcessDecoded classifies the text. An exception while processing ends the
 * pass, leaving unconsumed bytes in the buffer.
 */
using log4net;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Linq;
using System.Numerics;
using System.Text;

namespace JallaBex.Device.Manager
{
    partial class Honeywell
    {
        public class MS9540 : CardNumberDevice
        {
            private const string FRAME_END = "\r\n";

            public MS9540(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            protected override void Process()
            {
                try
                {
                    int result;
                    string decoded = null;
                    while ((result = buffer.IndexOf(FRAME_END, encoding, out decoded)) > -1)
                    {
                        // The terminator is two bytes, so "0042\r\n" consumes 6 bytes.
                        int index = result + FRAME_END.Length;
                        byte[] content = buffer.GetRange(0, index).ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + content.ToHexString());
                        }
                        buffer.RemoveRange(0, index);
                        ProcessDecoded(decoded, content);
                    }
                }
                catch (Exception e)
                {
                    HandleException("Error processing message!", e);
                }
            }

            private void ProcessDecoded(string decoded, byte[] content)
            {
                BigInteger cardnumber;
                // BigInteger.TryParse with its default style also accepts surrounding whitespace
                // and a leading sign.
                if (BigInteger.TryParse(decoded, out cardnumber))
                {
                    // leadingZeros keeps the text as received; otherwise "000123" becomes "123".
                    string output = leadingZeros ? decoded : cardnumber.ToString();
                    OnCardNumberDetected(output);
                }
                else
                {
                    // Raw bytes are logged here only when verbose logging has not already shown
                    // them.
                    if (!logger.IsVerboseEnabled())
                    {
                        logger.Warn("<< " + content.ToHexString());
                    }
                    logger.Warn("Unhandled barcode format!");
                    OnQrcodeDetected(decoded);
                }
            }

            private static Encoding encoding = Encoding.ASCII;
        }
    }
}
