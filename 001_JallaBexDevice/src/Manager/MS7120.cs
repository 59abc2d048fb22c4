/*
 * Reads CR-terminated frames from the buffer and reports each one either as a card number or, when
 * it is not numeric, as a QR code. Process cuts complete frames off the front of the buffer and
 * leaves any partial frame for the next call; ProcessDecoded then classifies the decoded text. An
 * exception while processing ends the current pass, and the bytes not yet consumed stay buffered.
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
        public class MS7120 : CardNumberDevice
        {
            private const string FRAME_END = "\r";

            public MS7120(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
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
                        // Moves past the one-byte terminator, so "42\r" consumes 3 bytes.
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

            /// <summary>
            /// BigInteger.TryParse with its default style also accepts surrounding whitespace and a
            /// leading sign.
            /// </summary>
            private void ProcessDecoded(string decoded, byte[] content)
            {
                BigInteger cardnumber;
                if (BigInteger.TryParse(decoded, out cardnumber))
                {
                    // With leadingZeros the text is kept as received; otherwise the parsed value
                    // is used, so "000123" becomes "123".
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
