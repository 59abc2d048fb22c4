/*
 * Splits the device's incoming bytes into carriage-return-terminated ASCII lines and raises one
 * scan event per line. Process copies and removes each complete line from the shared buffer. It
 * then reports text matching QrcodeFormat as a QR code, a whole number as a card number, and
 * anything else as a QR code with a warning. An unterminated tail stays in the buffer for the next
 * call.
 */
using System;
using System.Linq;
using System.Text;
using System.Numerics;
using log4net;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    public static class Yoko
    {
        public class EP8280 : CardNumberDevice
        {
            private static readonly Encoding encoding = Encoding.ASCII;
            private const string FRAME_END = "\r";

            public EP8280(IDeviceManagerService deviceManagerService, ISettingsService settingsService,
                EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            protected override void Process()
            {
                try
                {
                    int index = -1;
                    while ((index = buffer.IndexOf(FRAME_END, encoding, out string str)) != -1)
                    {
                        // The length includes the terminator, so a terminator found at index 10
                        // removes 11 bytes from the buffer.
                        int packetLength = index + FRAME_END.Length;
                        byte[] packet = buffer.GetRange(0, packetLength).ToArray();

                        if (logger.IsVerboseEnabled())
                            logger.Verbose($"<< {packet.ToHexString(string.Empty, " ")}");

                        buffer.RemoveRange(0, packetLength);

                        // The QR check comes first, so numeric text that also matches QrcodeFormat
                        // is reported as a QR code.
                        if (str.IsQrcode(QrcodeFormat))
                        {
                            OnQrcodeDetected(str);
                        }
                        else if (BigInteger.TryParse(str, out BigInteger cardNumber))
                        {
                            // BigInteger accepts numbers of any length; with leadingZeros off,
                            // "00012345" is reported as "12345", otherwise the text goes on
                            // exactly as decoded.
                            string formatted = leadingZeros ? str : cardNumber.ToString();

                            OnCardNumberDetected(formatted);
                        }
                        else
                        {
                            // Code 39/3 of 9: X02001111GES6RL4IPZW59B367Y$H09K-7M
                            // Code 128: 0493F531103
                            // Codabar (CBR): A1234567890B

                            if (!logger.IsVerboseEnabled())
                                logger.Warn($"<< {packet.ToHexString(string.Empty, " ")}");

                            logger.Warn("Unhandled barcode format!");

                            OnQrcodeDetected(str);
                        }
                    }
                }
                catch (Exception ex)
                {
                    HandleException("Error processing message!", ex);
                }
            }
        }
    }
}
