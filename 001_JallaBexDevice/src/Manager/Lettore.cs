/*
 * Handles a reader that sends carriage-return-terminated ASCII frames whose first character gives
 * the type. Process cuts each frame off the buffer and dispatches it. Transponder frames become a
 * decimal card number that is reported, with P001 sent back when OnCardNumberDetected accepts it
 * and P000 otherwise. Reject frames are logged, and state frames are accepted only for state 0.
 */
using System;
using System.Text;
using log4net;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    public static partial class Ivrea
    {
        public class Lettore : CardNumberDevice
        {
            private static readonly Encoding encoding = Encoding.ASCII;
            private const string FRAME_END = "\r";
            private const string COMMAND_OK = "P001";
            private const string COMMAND_ERROR = "P000";

            private const char INCOMING_TRANSPONDER = 'T';
            private const char INCOMING_REJECT = 'K';
            private const char INCOMING_STATE = 'S';

            private const byte STATE_OK = 0x00;

            public Lettore(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
            {
            }

            protected override void Process()
            {
                try
                {
                    string content = null;
                    int index = -1;
                    // One pass per CR found. The frame and its CR are removed before handling, so
                    // a failing frame is not seen again.
                    while ((index = buffer.IndexOf(FRAME_END, encoding, out content, false)) != -1)
                    {
                        int length = index + FRAME_END.Length;
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + buffer.GetRange(0, length).ToHexString(string.Empty, " "));
                        }

                        buffer.RemoveRange(0, length);

                        // Dispatches on the first character; "T..." goes to ProcessTransponder
                        // with the T stripped.
                        switch (content[0])
                        {
                            case INCOMING_TRANSPONDER:
                                ProcessTransponder(content.Substring(1));
                                break;

                            case INCOMING_REJECT:
                                ProcessReject((byte)content[1].GetNumericValue());
                                break;

                            case INCOMING_STATE:
                                ProcessState((byte)content[1].GetNumericValue());
                                break;

                            default:
                                // An unknown type throws to the catch below, which ends this call;
                                // frames still in buffer wait for the next Process call.
                                throw new Exception("Unhandled message: " + content);
                        }
                    }
                }
                catch (Exception e)
                {
                    HandleException("Error processing message!", e);
                }
            }

            private void ProcessReject(byte state)
            {
                logger.ErrorFormat("Command rejected! (state={0})", state.ToHexString("0x"));
            }

            private void ProcessState(byte state)
            {
                switch (state)
                {
                    case STATE_OK:
                        // nothing to do
                        break;

                    default:
                        // Any state other than STATE_OK throws and ends the current Process call.
                        throw new Exception("Unhandled state: " + state.ToHexString("0x"));
                }
            }

            private void ProcessTransponder(string content)
            {
                var cardNumber = ConvertCardNumber(content);
                // The reply tells the reader whether the number was accepted.
                if (OnCardNumberDetected(cardNumber))
                {
                    Send(COMMAND_OK);
                }
                else
                {
                    Send(COMMAND_ERROR);
                }
            }

            /// <summary>
            /// Appends the CR frame end and writes the ASCII bytes.
            /// </summary>
            private void Send(string command)
            {
                var bytes = encoding.GetBytes(command + FRAME_END);
                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose(">> " + bytes.ToHexString(string.Empty, " "));
                }

                client.Write(bytes);
            }

            /// <summary>
            /// The result of BigEndianConverter.ToDecimalString is the card number reported upward.
            /// </summary>
            private string ConvertCardNumber(string cardNumber)
            {
                return BigEndianConverter.ToDecimalString(cardNumber, false);
            }
        }
    }
}
