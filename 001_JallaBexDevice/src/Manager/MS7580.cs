/*
 * Handles unsolicited frames for a reader that takes commands; those frames end with a single CR.
 * Decoded text matching QrcodeFormat is reported as a QR code. Otherwise numeric text becomes a
 * card number, and anything else is logged and still reported as a QR code.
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
        public class MS7580 : CommandDevice
        {
            public MS7580(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            protected override void ProcessDecoded(string decoded, byte[] content)
            {
                // The QR format check runs first, so text that is both numeric and in the QR
                // format counts as a QR code.
                if (decoded.IsQrcode(QrcodeFormat))
                {
                    OnQrcodeDetected(decoded);
                }
                else
                {
                    BigInteger cardnumber;
                    if (BigInteger.TryParse(decoded, out cardnumber))
                    {
                        // Without leadingZeros the parsed value is reported, so "0042" becomes
                        // "42".
                        string output = leadingZeros ? decoded : cardnumber.ToString();
                        OnCardNumberDetected(output);
                    }
                    else
                    {
                        if (!logger.IsVerboseEnabled())
                        {
                            logger.Warn("<< " + content.ToHexString());
                        }
                        logger.Warn("Unhandled barcode format!");
                        OnQrcodeDetected(decoded);
                    }
                }
            }

            protected override string FRAME_END
            {
                get
                {
                    return "\r";
                }
            }
        }
    }
}
