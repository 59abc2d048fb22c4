/*
 * Handles unsolicited CRLF-terminated frames for a reader that takes commands, with no QR format
 * check. Numeric text becomes a card number, with leading zeros kept only when leadingZeros is
 * set; any other text is logged and reported as a QR code.
 */
using log4net;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;
using System.Numerics;

namespace JallaBex.Device.Manager
{
    partial class Honeywell
    {
        public class Voyager1250 : CommandDevice
        {
            public Voyager1250(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            protected override void ProcessDecoded(string decoded, byte[] content)
            {
                BigInteger cardnumber;
                // BigInteger.TryParse with its default style also accepts surrounding whitespace
                // and a leading sign, and "0042" is reported as "42" unless leadingZeros is set.
                if (BigInteger.TryParse(decoded, out cardnumber))
                {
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

            protected override string FRAME_END
            {
                get
                {
                    return "\r\n";
                }
            }
        }
    }
}
