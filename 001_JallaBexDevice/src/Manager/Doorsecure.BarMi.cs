/*
 * Reads text frames ending in FRAME_END from the inherited buffer and turns each into either a QR
 * code event or a card number event. Process consumes every complete frame and leaves an
 * incomplete tail for the next call, and nothing is written back to the device. Card numbers are
 * converted to decimal text using the inherited leadingZeros setting, while QR codes are passed on
 * as received.
 */
using System;
using System.Text;

using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;

using log4net;

namespace JallaBex.Device.Manager
{
    public static class Doorsecure
    {
        public class BarMi : CardNumberDevice
        {
            #region Constants

            /// <summary>
            /// Matched as text in the class encoding; the terminator is removed from the buffer
            /// together with its frame.
            /// </summary>
            private const string FRAME_END = "\r\n";

            #endregion

            #region Fields

            private static Encoding encoding = Encoding.ASCII;

            #endregion

            #region Constructors

            public BarMi(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
            {
            }

            #endregion

            #region	Methods
            #region	Internal

            protected override void Process()
            {
                try
                {
                    string cardNumber = null;
                    int endOfPacket = -1;
                    // process all frames completely received
                    while ((endOfPacket = buffer.IndexOf(FRAME_END, encoding, out cardNumber)) != -1)
                    {
                        // skip packet end
                        int length = endOfPacket + FRAME_END.Length;
                        // trace
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose($"<< {buffer.GetRange(0, length).ToArray().ToHexString(string.Empty, " ")}");
                        }

                        // remove all bytes from buffer including end
                        buffer.RemoveRange(0, length);

                        // QrcodeFormat comes from the base class; text that matches it skips the
                        // decimal conversion.
                        if (cardNumber.IsQrcode(QrcodeFormat))
                        {
                            OnQrcodeDetected(cardNumber);
                        }
                        else
                        {
                            // convert card number
                            var convertedCardNumber = ConvertCardNumber(cardNumber);

                            // forward card number
                            OnCardNumberDetected(convertedCardNumber);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the loop; the failing frame is already out of the buffer,
                    // and later frames stay there for the next call.
                    HandleException("Error processing message!", ex);
                }
            }

            private string ConvertCardNumber(string cardNumber)
            {
                return cardNumber.ToDecimalString(leadingZeros);
            }

            #endregion
            #endregion
        }
    }
}
