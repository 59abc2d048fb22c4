/*
 * Reads card numbers sent as text frames ending in FRAME_END, reports each one and answers the
 * reader with a one-byte verdict. Process consumes every complete frame in the inherited buffer,
 * converts its text to a decimal card number, asks OnCardNumberDetected whether it is authorized
 * and writes the verdict before handling the next frame. Replies are written directly, with no
 * wait for an answer.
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
    public static partial class Elatec
    {
        public class Standard : CardNumberDevice
        {
            #region Constants

            /// <summary>
            /// Verdict bytes: SUCCESS when OnCardNumberDetected reports the card authorized,
            /// FAILURE otherwise.
            /// </summary>
            private const byte SUCCESS = 0x01;
            private const byte FAILURE = 0x00;
            private const string FRAME_END = "\r";

            #endregion

            #region Fields

            private static readonly Encoding encoding = Encoding.ASCII;

            #endregion

            #region Constructors

            public Standard(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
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
                            logger.Verbose($"<< {buffer.GetRange(0, length).ToHexString(string.Empty, " ")}");
                        }

                        // remove all bytes from buffer including end
                        buffer.RemoveRange(0, length);

                        // convert card number
                        var convertedCardNumber = ConvertCardNumber(cardNumber);

                        // forward card number
                        var isAuthorized = OnCardNumberDetected(convertedCardNumber);

                        // signal result
                        Send(isAuthorized ? SUCCESS : FAILURE);
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the loop; the failing frame has already been removed, and
                    // later frames wait for the next call.
                    HandleException("Error processing message!", ex);
                }
            }

            private void Send(byte command)
            {
                // The verdict byte is followed by two fixed trailing bytes; e.g. an authorized
                // card writes 01 0D 0A.
                var data = new byte[] { command, 0x0D, 0x0A };

                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose($">> {data.ToHexString(string.Empty, " ")}");
                }

                client.Write(data);
            }

            private string ConvertCardNumber(string cardNumber)
            {
                // leadingZeros is inherited and was set through the constructor argument of the
                // same name.
                return cardNumber.ToDecimalString(leadingZeros);
            }

            #endregion
            #endregion
        }
    }
}
