/*
 * Answers a vending machine over a framed serial protocol and asks a backend, through
 * SendEventAsync, whether a card may buy or pay. Process cuts the shared receive buffer into
 * single ACK/NACK bytes and STX…ETB frames, checks each frame's XOR checksum and dispatches on the
 * command byte. Each handler ACKs the frame and then sends its own answer frame through
 * Send(Packet), which remembers it so a NACK can trigger a resend, up to three sends in all.
 * StartVending stores the card number that status, credit and inquiry answers depend on; an idle
 * timeout, a completed debit or Close clears it again. cardNumber is guarded by lockCardNumber
 * because StartVending and the timeout task change it from outside the receive loop.
 */
using log4net;
using RestSharp;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Device.Manager
{
    public static class Franke
    {
        public class Spectra : ClientDevice, IVendingDevice, IDevice, IEquatable<IDevice>
        {
            private static readonly Encoding encoding = Encoding.ASCII;
            /// <summary>
            /// Fixed to CSI, so Start enables vending at once, and the CCI-only vend, credit and
            /// price handlers throw before their ACK, which makes Process answer those frames with
            /// NACK.
            /// </summary>
            private readonly InterfaceType interfaceType = InterfaceType.CSI;
            /// <summary>
            /// Sent as the last digit of the identification answer; while it is 1, a not-allowed
            /// credit answer is sent as text instead of an error code.
            /// </summary>
            private readonly byte level = 0x01;
            /// <summary>
            /// The last answer frame written; a NACK resends it, an ACK or the third rejection
            /// clears it.
            /// </summary>
            private volatile Packet lastCommand;
            /// <summary>
            /// Cached inquiry answer, repeated unchanged while the machine sends the same inquiry
            /// content; vend and status requests and Close dispose and clear it.
            /// </summary>
            private volatile Packet lastInquiry;
            /// <summary>
            /// The inquiry content the cached answer belongs to, compared byte by byte with each
            /// new inquiry.
            /// </summary>
            private byte[] lastInquiryContent;
            /// <summary>
            /// Holds the raw state byte from the last vend request, or VEND_STATE_ENABLED after
            /// Start for CSI; while disabled, credit and inquiry requests are refused.
            /// </summary>
            private byte vendingState = VEND_STATE_DISABLED;
            /// <summary>
            /// Replaced on every StartVendingTimeout; cancelling it stops the pending delay or its
            /// continuation from clearing the card number.
            /// </summary>
            private CancellationTokenSource vendingTimeoutTokenSource;
            private readonly TimeSpan idleTimeout;
            /// <summary>
            /// When false, the status answer asks SetBit to set the credit-hidden flag.
            /// </summary>
            private readonly bool showCredit;
            /// <summary>
            /// Card of the current vending session; null means no session, which makes status
            /// report no action and credit and inquiry requests fail.
            /// </summary>
            private string cardNumber;
            private readonly object lockCardNumber = new object();

            public Spectra(IDeviceManagerService deviceManagerService, ISettingsService settingsService,
                EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool showCredit,
                TimeSpan? idleTimeout)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
            {
                // A 15000 ms (15 s) fallback is supplied for when no idle timeout is given.
                this.idleTimeout = idleTimeout.OrElseGet(() => { return TimeSpan.FromMilliseconds(15000.0); });
                this.showCredit = showCredit;
            }

            /// <summary>
            /// Opens a vending session for the card and arms the idle timeout; calling again
            /// replaces the card and restarts the timeout. Throws while the client is disconnected.
            /// </summary>
            public void StartVending(string cardNumber)
            {
                if (!client.IsConnected)
                    throw new InvalidOperationException("Not connected");

                lock (lockCardNumber)
                {
                    this.cardNumber = cardNumber;
                    StartVendingTimeout(idleTimeout);
                }
            }

            /// <summary>
            /// CSI has no vend command (ProcessVendRequest rejects it), so vending is enabled as
            /// soon as the connection starts.
            /// </summary>
            protected override void Start(bool reconnect)
            {
                if (interfaceType == InterfaceType.CSI)
                    this.vendingState = VEND_STATE_ENABLED;
            }

            /// <summary>
            /// Stops the timeout and clears the card before disposing the wait handles of the
            /// cached inquiry and the pending command, then lets the base class close the
            /// connection.
            /// </summary>
            protected override void Close(bool reconnect)
            {
                StopVendingTimeout();
                AbortVending();

                if (lastInquiry != null)
                {
                    lastInquiry.Handle.Dispose();
                    lastInquiry = null;
                }

                if (lastCommand != null)
                {
                    lastCommand.Handle.Dispose();
                    lastCommand = null;
                }

                base.Close(reconnect);
            }

            protected override void Process()
            {
                while (buffer.Count > 0)
                {
                    try
                    {
                        int frameLength;

                        // ACK and NACK arrive as bare single bytes without framing.
                        if (buffer[0] == ACK || buffer[0] == NACK)
                        {
                            frameLength = 1;
                        }
                        else
                        {
                            // Any other reply is a frame ending in ETB.
                            int index = buffer.IndexOf(FRAME_END_BLOCK);

                            if (index != -1)
                            {
                                frameLength = index + 1;
                            }
                            else
                            {
                                // An incomplete frame stays in the buffer until more bytes arrive.
                                break;
                            }
                        }

                        byte[] packet = buffer.GetRange(0, frameLength).ToArray();

                        if (logger.IsVerboseEnabled())
                            logger.Verbose($"<< {packet.ToHexString(string.Empty, " ")}");

                        // The frame is removed before it is handled, so a frame that fails is not
                        // parsed again on the next pass.
                        buffer.RemoveRange(0, frameLength);

                        if (frameLength == 1)
                        {
                            if (packet.Single() == ACK)
                            {
                                // The machine accepted the last answer, so there is nothing left
                                // to resend.
                                lastCommand = null;
                            }
                            else if (packet.Single() == NACK)
                            {
                                // A NACK with no pending command goes to HandleException through
                                // the outer catch.
                                if (lastCommand == null)
                                    throw new InvalidOperationException("Last command has already been disposed!");

                                if (logger.IsVerboseEnabled())
                                    logger.Verbose($"Rejected: {lastCommand.ToArray().ToHexString(string.Empty, " ")}");

                                // SendAttempts is raised after each successful write, so the first
                                // NACK finds 1, the second 2 and the third 3, which stops after
                                // three sends in all.
                                if (lastCommand.SendAttempts >= Packet.MAX_ATTEMPTS)
                                {
                                    if (!logger.IsVerboseEnabled())
                                        logger.Warn($"Rejected: {lastCommand.ToArray().ToHexString(string.Empty, " ")}");

                                    logger.Warn($"Command was rejected {Packet.MAX_ATTEMPTS} times!");

                                    lastCommand = null;
                                }
                                else
                                {
                                    Send(lastCommand);
                                }
                            }
                            else
                                throw new Exception("Invalid message!");
                        }
                        else
                        {
                            // Any failure while checking or handling a frame, including a handler
                            // exception, is answered with NACK so the machine may repeat it.
                            try
                            {
                                // Frame do not start with STX char
                                if (packet[0] != FRAME_START)
                                    throw new Exception("Invalid message format!");

                                // Checksum of frame
                                byte realChecksum = CalculateChecksum(packet, 1, frameLength - 4);

                                // Checksum sent with the frame
                                byte expectedChecksum = encoding.GetString(packet, frameLength - 3, 2).ToByte();

                                // Checksum verification failed
                                if (realChecksum != expectedChecksum)
                                {
                                    if (!logger.IsVerboseEnabled())
                                        logger.Warn($"<< {packet.ToHexString(string.Empty, " ")}");

                                    throw new Exception("Checksum verification failed!");
                                }

                                // Parse command sent with the frame
                                byte command = packet[1];
                                // A frame is STX, command, content, ETX, two checksum characters
                                // and ETB, so six bytes are not content; a 10-byte frame carries 4
                                // content bytes.
                                int contentLength = frameLength - 6;
                                byte[] content = null;

                                // A frame without content passes null, so a handler that reads
                                // content throws and the frame is NACKed.
                                if (contentLength > 0)
                                {
                                    content = new byte[contentLength];

                                    Array.Copy(packet, 2, content, 0, contentLength);
                                }

                                ProcessRequest(command, content);
                            }
                            catch (Exception ex)
                            {
                                logger.Error($"Error processing message!", ex);

                                // Raw NACK byte; it does not replace lastCommand, so it is never
                                // resent.
                                Send(NACK);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        HandleException("Error processing message!", ex);
                    }
                }
            }

            private void ProcessRequest(byte command, byte[] content)
            {
                switch (command)
                {
                    case COMMAND_IDENTIFICATION:
                        ProcessConfigRequest();
                        break;
                    case COMMAND_VEND:
                        // A vend frame must carry exactly one content byte; Single throws
                        // otherwise, which leads to a NACK.
                        ProcessVendRequest(content.Single());
                        break;
                    case COMMAND_STATUS:
                        ProcessStatusRequest();
                        break;
                    case COMMAND_PRICE:
                        ProcessPriceRequest(content);
                        break;
                    case COMMAND_CREDIT:
                        ProcessCreditRequest(content);
                        break;
                    case COMMAND_INQUIRY:
                        ProcessInquiryRequest(content);
                        break;
                    default:
                        // Unknown commands are NACKed by the catch in Process.
                        throw new NotImplementedException($"Unimplemented command '{command.ToHexString("0x")}'");
                }
            }

            /// <summary>
            /// Acknowledges the identification request and answers with this interface's
            /// identification; only for CCI is the card-reader payment system code included.
            /// </summary>
            private void ProcessConfigRequest()
            {
                Send(ACK);

                byte? paymentSystemId = null;

                if (interfaceType == InterfaceType.CCI)
                    paymentSystemId = PAYMENT_SYSTEM_ID_MDB_CARD_READER;

                Send(CreateConfigResponse(interfaceType, null, paymentSystemId, level));
            }

            /// <summary>
            /// Stores the state byte sent by the machine; the finally block drops the cached
            /// inquiry answer even if the ACK write fails, so the next inquiry is evaluated afresh.
            /// </summary>
            private void ProcessVendRequest(byte state)
            {
                if (interfaceType != InterfaceType.CCI)
                    throw new NotSupportedException("Command only supported for CCI!");

                try
                {
                    Send(ACK);

                    vendingState = state;
                }
                finally
                {
                    lastInquiry?.Handle.Dispose();
                    lastInquiry = null;
                }
            }

            /// <summary>
            /// Answers with the current session status and, as with vend, drops the cached inquiry
            /// answer afterwards.
            /// </summary>
            private void ProcessStatusRequest()
            {
                try
                {
                    Send(ACK);

                    Send(CreateStatusResponse());
                }
                finally
                {
                    lastInquiry?.Handle.Dispose();
                    lastInquiry = null;
                }
            }

            /// <summary>
            /// Answers a balance or product-price query for the session card with an amount or an
            /// error code.
            /// </summary>
            private void ProcessCreditRequest(byte[] content)
            {
                if (interfaceType != InterfaceType.CCI)
                    throw new NotSupportedException("Command only supported for CCI!");

                Send(ACK);

                lock (lockCardNumber)
                {
                    // Without a card or with vending disabled, only the generic error code is
                    // returned and the backend is not asked.
                    if (cardNumber == null || vendingState == VEND_STATE_DISABLED)
                    {
                        Send(CreateCreditResponse(CREDIT_ERROR));
                        return;
                    }

                    // The fourth content byte selects the query; for a price query, the first
                    // three bytes are the product id.
                    byte exec = content[3];

                    decimal? result = null;
                    bool isAuthorized = false;

                    if (exec == CREDIT_EXEC_BALANCE)
                    {
                        logger.DebugFormat("Requested balance for card '{0}'", cardNumber);

                        // Wait blocks while lockCardNumber is held, so StartVending and the idle
                        // timeout wait until the answer has been sent.
                        SendEventAsync<CardIdentificationResponseDto>(new CardIdentificationRequestDto
                        {
                            CardInformation = cardNumber,
                            CardType = CardType.Number
                        },
                        response =>
                        {
                            isAuthorized = response.IsAuthorized;
                            result = response.AvailableMoney;
                        },
                        errors => {
                            errors.ForEach(error => logger.Error(error.Message));
                            isAuthorized = false;
                        }).Wait();
                    }
                    else if (exec == CREDIT_EXEC_PRODUCT_PRICE)
                    {
                        string productId = encoding.GetString(content, 0, 3);

                        logger.DebugFormat("Requested price for product '{0}'", productId);

                        SendEventAsync<ProductSelectionResponseDto>(new ProductSelectionRequestDto
                        {
                            CardInformation = cardNumber,
                            CardType = CardType.Number,
                            ProductId = productId
                        },
                        response =>
                        {
                            isAuthorized = response.IsAuthorized;
                            result = response.Price;
                        },
                        errors => {
                            errors.ForEach(error => logger.Error(error.Message));
                            isAuthorized = false;
                        }).Wait();
                    }
                    else
                    {
                        Send(CreateCreditResponse(CREDIT_INVALID_EXEC));

                        return;
                    }

                    // A refusal wins over any amount the backend returned; an authorized reply
                    // with no amount falls through to the generic error.
                    if (!isAuthorized)
                    {
                        Send(CreateCreditResponse(CREDIT_PRODUCT_NOT_ALLOWED));
                        return;
                    }

                    if (result != null)
                    {
                        Send(CreateCreditResponse(result.Value));
                        return;
                    }

                    Send(CreateCreditResponse(CREDIT_ERROR));
                }
            }

            /// <summary>
            /// Acknowledges a price-list upload; nothing is stored, and the fields are only parsed
            /// for the verbose log: one digit of price list, three characters of product id, six
            /// digits of price.
            /// </summary>
            private void ProcessPriceRequest(byte[] content)
            {
                if (interfaceType != InterfaceType.CCI)
                    throw new NotSupportedException("Command only supported for CCI!");

                // Pricelist file uploaded
                Send(ACK);

                if (logger.IsVerboseEnabled())
                {
                    byte pricelist = byte.Parse(encoding.GetString(content, 0, 1));
                    string productId = encoding.GetString(content, 1, 3);
                    decimal price = uint.Parse(encoding.GetString(content, 4, 6));

                    logger.VerboseFormat("Received price upload for pricelist '{0}' and product '{1}' with price '{2}'",
                        pricelist, productId, price);
                }
            }

            /// <summary>
            /// Answers a product check or a debit for the session card with a ready or no-action
            /// status.
            /// </summary>
            private void ProcessInquiryRequest(byte[] content)
            {
                Send(ACK);

                lock (lockCardNumber)
                {
                    // A local copy is taken because Reset clears the field during a debit while
                    // the request still needs the card.
                    string cardNumber = this.cardNumber;

                    // Once the machine asks, the idle timeout no longer applies; only StartVending
                    // arms it again.
                    StopVendingTimeout();

                    // A cached answer is repeated unchanged, so a repeated inquiry never causes a
                    // second check or a second debit with the backend; another inquiry (a debit
                    // after its check, another product) is answered anew. The cache is cleared by
                    // the next vend or status request, or on close.
                    if (lastInquiry == null || !content.SequenceEqual(lastInquiryContent))
                    {
                        // These refusals are not cached, so a later identical inquiry is evaluated
                        // again.
                        if (cardNumber == null || vendingState == VEND_STATE_DISABLED)
                        {
                            Send(CreateInquiryResponse(STATUS_NO_ACTION));

                            return;
                        }

                        string productId = encoding.GetString(content, 0, 3);
                        bool isAuthorized = false;

                        // The fourth content byte selects check or debit; the first three bytes
                        // are the product id.
                        byte exec = content[3];

                        if (exec == INQUIRY_EXEC_CHECK)
                        {
                            logger.DebugFormat("Requested vending for card '{0}' and product '{1}'", cardNumber, productId);

                            SendEventAsync<ProductSelectionResponseDto>(new ProductSelectionRequestDto
                            {
                                CardInformation = cardNumber,
                                CardType = CardType.Number,
                                ProductId = productId
                            },
                            response =>
                            {
                                isAuthorized = response.IsAuthorized;
                            },
                            errors => {
                                errors.ForEach(error => logger.Error(error.Message));
                                isAuthorized = false;
                            }).Wait();
                        }
                        else if (exec == INQUIRY_EXEC_DEBIT)
                        {
                            logger.DebugFormat("Requested debit for card '{0}' and product '{1}'", cardNumber, productId);

                            SendEventAsync(new ProductUsageRequestDto
                            {
                                CardInformation = cardNumber,
                                CardType = CardType.Number,
                                ProductId = productId
                            },
                            response =>
                            {
                                // The usage reply carries no flag, so any successful reply counts
                                // as authorized.
                                isAuthorized = true;
                            },
                            errors => {
                                errors.ForEach(error => logger.Error(error.Message));
                                isAuthorized = false;
                            }).Wait();

                            // Payment for product completed...no need to keep this vending session
                            Reset();
                        }
                        else
                        {
                            // The ACK was sent at the start, so the machine receives ACK followed
                            // by NACK from the catch in Process.
                            throw new Exception($"Invalid inquiry! (exec=0x{exec:X2})");
                        }

                        byte status = isAuthorized ? STATUS_READY : STATUS_NO_ACTION;

                        // After a debit the card is already cleared, so an identical repeat is
                        // served from this cache, while any other inquiry then gets no action.
                        lastInquiry = CreateInquiryResponse(status);
                        lastInquiryContent = content;
                    }

                    // Sent through Send(Packet), so the answer becomes lastCommand and a NACK
                    // resends it.
                    Send(lastInquiry);
                }
            }

            /// <summary>
            /// lastCommand is set before writing so that a NACK arriving right after the write
            /// finds the packet; a failed write clears it and rethrows.
            /// </summary>
            private ResultWaitHandle<byte[]> Send(Packet packet)
            {
                try
                {
                    lastCommand = packet;

                    Send(packet.ToArray());
                }
                catch
                {
                    lastCommand = null;
                    throw;
                }

                // Counted only after a successful write; the counter stays on the packet, so every
                // send of the same object adds to it.
                packet.SendAttempts++;

                return packet.Handle;
            }

            /// <summary>
            /// Writes a bare ACK or NACK without touching lastCommand.
            /// </summary>
            private void Send(byte ack)
            {
                Send(new[] { ack });
            }

            private void Send(byte[] data)
            {
                if (logger.IsVerboseEnabled())
                    logger.Verbose($">> {data.ToHexString(string.Empty, " ")}");

                client.Write(data);
            }

            private void AbortVending()
            {
                Reset();
            }

            /// <summary>
            /// XOR of length bytes from startIndex; for command 0x49, content 0x31 and ETX 0x03 it
            /// gives 0x49 ^ 0x31 ^ 0x03 = 0x7B.
            /// </summary>
            private static byte CalculateChecksum(byte[] buffer, int startIndex, int length)
            {
                byte checksum = 0;

                for (int i = 0; i < length; i++)
                {
                    checksum ^= buffer[startIndex + i];
                }

                return checksum;
            }

            /// <summary>
            /// Takes the lock even when the caller already holds it; the Monitor lock is reentrant,
            /// so the debit path does not block itself.
            /// </summary>
            private void Reset()
            {
                lock (lockCardNumber)
                {
                    cardNumber = null;
                }
            }

            /// <summary>
            /// Cancels any previous timeout, then clears the card after the given delay unless the
            /// new token is cancelled first.
            /// </summary>
            private void StartVendingTimeout(TimeSpan timeout)
            {
                StopVendingTimeout();

                vendingTimeoutTokenSource = new CancellationTokenSource();

                var token = vendingTimeoutTokenSource.Token;

                // The same token is passed to ContinueWith, so a cancel after the delay has
                // finished still keeps AbortVending from running.
                Task.Delay(timeout, token).ContinueWith(t => { AbortVending(); }, token);
            }

            private void StopVendingTimeout()
            {
                if (vendingTimeoutTokenSource != null && !vendingTimeoutTokenSource.IsCancellationRequested)
                    vendingTimeoutTokenSource.Cancel();
            }

            /// <summary>
            /// The numeric value is written as the first digit of the identification answer.
            /// </summary>
            private enum InterfaceType : byte
            {
                CSI = 0x01,
                CCI = 0x02,
                GABI = 0x03,
                MSS = 0x07,
                Datalogger = 0x08
            }

            /// <summary>
            /// Builds the identification text; for this class, CSI with no version, no features and
            /// level 1, it is "1" + "99" + "000" + "0" + "1" = "19900001".
            /// </summary>
            private static Packet CreateConfigResponse(InterfaceType interfaceType, Version interfaceVersion,
                byte? paymentSystemId, byte level, byte features = 0)
            {
                // The payment system id fills exactly two decimal digits.
                if (paymentSystemId != null && paymentSystemId > 99)
                    throw new ArgumentOutOfRangeException(nameof(paymentSystemId));

                // Válasz (0x58): I01 PP 1.0.0 100 2
                // I01: Interface azonosítója CSI = 1, CCI = 2, GABI = 3; CSI esetén mindig I01
                // 99 alrendszer fizetési rendszer kód (MIS alrendszer)
                // PP 1.0.0: CSI interface verziója, HEX, hexadecimális karakter
                // 100 CSI interface szolgáltatásainak azonosítói, HEX hexadecimális karakter
                // 2 CSI interface szintje HEX: 1 – 1.0 verzió, 2 – 1.1verzió
                StringBuilder str = new StringBuilder();
                // StringBuilder.Append(byte) writes the value as decimal text, not as a raw byte.
                str.Append((byte)interfaceType);

                if (interfaceType == InterfaceType.CSI)
                    str.Append("99");
                else if (interfaceType == InterfaceType.CCI)
                    str.Append(paymentSystemId.Value.ToString().PadLeft(2, '0'));
                else
                    str.Append("00");

                if (interfaceVersion == null)
                    str.Append("000");
                else
                    str.Append(interfaceVersion.ToString().Replace(".", string.Empty).PadRight(3, '0').Substring(0, 3));

                str.Append(features);
                str.Append(level);

                byte[] data = encoding.GetBytes(str.ToString());

                return new Packet(COMMAND_IDENTIFICATION, data);
            }

            /// <summary>
            /// For the error codes, the big-endian bytes of 0xFFFFFD are 00 FF FF FD; the leading
            /// 00 is cut from the hex text, leaving six hex digits, followed by the digit "0".
            /// </summary>
            private Packet CreateCreditResponse(uint errorCode)
            {
                StringBuilder str = new StringBuilder();

                if (errorCode == CREDIT_PRODUCT_NOT_ALLOWED && level == 1)
                    str.Append("Sperr ");
                else
                    str.Append(BigEndianConverter.GetBytes(errorCode).ToHexString().Substring(2, 6));

                str.Append(CREDIT_DECIMAL_DIGITS_NONE);

                byte[] data = encoding.GetBytes(str.ToString());

                return new Packet(COMMAND_CREDIT, data);
            }

            private static Packet CreateCreditResponse(decimal price)
            {
                if (price > 9999)
                    throw new ArgumentOutOfRangeException(nameof(price));

                StringBuilder str = new StringBuilder();
                // Amounts go out in hundredths with two implied decimals: 12.5 becomes 1250, sent
                // as "001250" followed by "2"; the 9999 limit keeps this within six digits.
                uint value = (uint)(price * 100);

                str.Append(value.ToString().PadLeft(6, '0'));
                str.Append(CREDIT_DECIMAL_DIGITS_TWO);

                byte[] data = encoding.GetBytes(str.ToString());

                return new Packet(COMMAND_CREDIT, data);
            }

            private static Packet CreateInquiryResponse(byte status)
            {
                return new Packet(COMMAND_INQUIRY, new byte[] { status });
            }

            /// <summary>
            /// Each flag is passed to SetBit with its bit position, 0 to 4 in argument order, and
            /// bit 7 is always passed true.
            /// </summary>
            private static byte CreateInterfaceState(bool freeVending, bool maintenanceMode, bool coinChangerEmpty,
                bool justReset, bool creditHidden)
            {
                byte state = 0x00;

                state.SetBit(0, freeVending);
                state.SetBit(1, maintenanceMode);
                state.SetBit(2, coinChangerEmpty);
                state.SetBit(3, justReset);
                state.SetBit(4, creditHidden);
                state.SetBit(7, true);

                return state;
            }

            private Packet CreateStatusResponse()
            {
                byte[] data = new byte[4];

                // The first byte reports ready only while a vending session has a card.
                data[0] = cardNumber != null ? STATUS_READY : STATUS_NO_ACTION;
                data[1] = CreateInterfaceState(false, false, false, false, !showCredit);
                // The sum of RequestTimeout and the client's WriteTimeout divided by 1000 with
                // integer division, so 5000 and 2500 give 7; the cast keeps only the low byte.
                data[2] = (byte)((RequestTimeout + client.WriteTimeout) / 1000);
                data[3] = 0x80;

                return new Packet(COMMAND_STATUS, data);
            }

            /// <summary>
            /// One outgoing frame with its resend counter and the wait handle that Close disposes.
            /// </summary>
            private sealed class Packet
            {
                public const byte MAX_ATTEMPTS = 3;

                public Packet(byte command, byte[] data)
                {
                    Command = command;
                    Data = data;
                    Handle = new ResultWaitHandle<byte[]>();
                    SendAttempts = 0;
                }

                public byte Command { get; }
                public byte[] Data { get; }
                public ResultWaitHandle<byte[]> Handle { get; }

                public byte SendAttempts { get; set; }

                /// <summary>
                /// Frames as STX, command, content, ETX, the checksum of command through ETX as two
                /// characters, then ETB; inquiry status 0x31 gives 02 49 31 03, the characters for
                /// 0x7B, and 17.
                /// </summary>
                public byte[] ToArray()
                {
                    List<byte> data = new List<byte>();

                    data.Add(FRAME_START);
                    data.Add(Command);

                    if (Data != null && Data.Length > 0)
                        data.AddRange(Data);

                    data.Add(FRAME_END_TEXT);

                    // The checksum starts after STX and includes ETX, matching the range Process
                    // checks on received frames.
                    data.AddRange(encoding.GetBytes(CalculateChecksum(data.ToArray(), 1, data.Count - 1).ToHexString()));
                    data.Add(FRAME_END_BLOCK);

                    return data.ToArray();
                }
            }

            /// <summary>
            /// Body sent to the backend when the machine asks for a card's balance; the DataMember
            /// names are the JSON field names.
            /// </summary>
            [DataContract]
            private class CardIdentificationRequestDto : CardIdentificationEventDto
            {
                [DataMember(Name = "availableCash")]
                public decimal? AvailableMoney { get; set; }

                public override string Url => "/rest-api/device/franke/identification";
            }

            /// <summary>
            /// The backend's balance reply; AvailableMoney becomes the credit amount when
            /// IsAuthorized is true.
            /// </summary>
            [DataContract]
            private class CardIdentificationResponseDto
            {
                [DataMember(Name = "isAuthorized")]
                public bool IsAuthorized { get; set; }

                [DataMember(Name = "availableCash")]
                public decimal? AvailableMoney { get; set; }
            }

            /// <summary>
            /// Body for the product check and the price query.
            /// </summary>
            [DataContract]
            private class ProductSelectionRequestDto : CardIdentificationEventDto
            {
                [DataMember(Name = "productId")]
                public string ProductId { get; set; }

                public override string Url => "/rest-api/device/franke/selection";
            }

            /// <summary>
            /// Reply read by credit and inquiry handling; only IsAuthorized and Price are used.
            /// </summary>
            [DataContract]
            private class ProductSelectionResponseDto
            {
                [DataMember(Name = "isAuthorized")]
                public bool IsAuthorized { get; set; }

                [DataMember(Name = "availableCash")]
                public decimal? AvailableMoney { get; set; }

                [DataMember(Name = "price")]
                public decimal? Price { get; set; }
            }

            /// <summary>
            /// Body for the debit of a product after the machine reports its sale.
            /// </summary>
            [DataContract]
            private class ProductUsageRequestDto : CardIdentificationEventDto
            {
                [DataMember(Name = "productId")]
                public string ProductId { get; set; }

                public override string Url => "/rest-api/device/franke/usage";
            }

            /// <summary>
            /// STX, ETX and ETB from the ASCII control set frame every message.
            /// </summary>
            private const byte FRAME_START = 0x02;
            private const byte FRAME_END_TEXT = 0x03;
            private const byte FRAME_END_BLOCK = 0x17;

            /// <summary>
            /// ASCII ACK and NAK, sent and received as bare single bytes.
            /// </summary>
            private const byte ACK = 0x06;
            private const byte NACK = 0x15;

            // Receive commands 
            private const byte COMMAND_VEND = 0x56;
            private const byte COMMAND_STATUS = 0x53;
            private const byte COMMAND_CREDIT = 0x43;
            private const byte COMMAND_PRICE = 0x50;
            private const byte COMMAND_INQUIRY = 0x49;
            // Send commands
            private const byte COMMAND_IDENTIFICATION = 0x58;
            private const byte COMMAND_MACHINE_MODE = 0x4D;
            private const byte COMMAND_PARAMETER = 0x45;
            private const byte COMMAND_AMOUNT = 0x42;


            // 0	KA – Kündigungsautomat 
            // 1	MZ – Münzautomat mit Wechslerfunktion nach dem Verkaufen 
            // 5	GIRO VEND 3088 – Guthabenkartenautomat 
            // 5	GIRO VEND 5088 – Abbuchungsautomat 
            // 6	GIRO VEND 3200                                                
            // 6	GIRO VEND 3500 – Rechnungsautomat 
            // 15	UKEY – Schlüsselchipkartenlesegerät 
            // 1	GABI Money – Bargeldzahlung 
            // 2	GABI Waiter – Kellnerabrechnung 
            // 3	GABI Debit – Guthabenkarte 
            // 60	MDB – Münzautomat, MDB standard 3.0 vagy nagyobb 
            // 61	MDB – Papírpénz automat, MDB standard 3.0 vagy nagyobb 
            // 62	MDB – Kártyaolvasó, MDB Standard 3.0 vagy nagyobb 
            private const byte PAYMENT_SYSTEM_ID_COIN_VALIDATOR = 0x00;
            private const byte PAYMENT_SYSTEM_ID_COIN_CHANGER = 0x01;
            private const byte PAYMENT_SYSTEM_ID_GIRO_VEND_3088 = 0x05;
            private const byte PAYMENT_SYSTEM_ID_GIRO_VEND_3200 = 0x06;
            private const byte PAYMENT_SYSTEM_ID_GIRO_VEND_3500 = 0x06;
            private const byte PAYMENT_SYSTEM_ID_GIRO_VEND_5088 = 0x05;
            private const byte PAYMENT_SYSTEM_ID_UKEY = 0x0F;
            private const byte PAYMENT_SYSTEM_ID_GABI_MONEY = 0x01;
            private const byte PAYMENT_SYSTEM_ID_GABI_WAITER = 0x02;
            private const byte PAYMENT_SYSTEM_ID_GABI_DEBIT = 0x03;
            private const byte PAYMENT_SYSTEM_ID_MDB_COIN_CHANGER = 0x3C;
            private const byte PAYMENT_SYSTEM_ID_MDB_BILL_VALIDATOR = 0x3D;
            /// <summary>
            /// Written as the two-digit decimal payment system code of a CCI identification answer.
            /// </summary>
            private const byte PAYMENT_SYSTEM_ID_MDB_CARD_READER = 0x3E;

            /// <summary>
            /// Error codes sent in place of an amount as six hex digits by
            /// CreateCreditResponse(uint).
            /// </summary>
            private const uint CREDIT_ERROR = 0xFFFFFD;
            private const uint CREDIT_INVALID_EXEC = 0xFFFFFC;
            private const uint CREDIT_INVALID_PRODUCT_ID = 0xFFFFFF;
            private const uint CREDIT_PRODUCT_NOT_ALLOWED = 0xFFFFFE;

            // <credit [N0]>: Speciális tizedes pont megadására, Nullákkal, vagy kettővel
            private const byte CREDIT_DECIMAL_DIGITS_NONE = 0x00;
            /// <summary>
            /// Both decimal markers pass through StringBuilder.Append and so go out as the ASCII
            /// digit 0 or 2, not as raw bytes.
            /// </summary>
            private const byte CREDIT_DECIMAL_DIGITS_TWO = 0x02;

            /// <summary>
            /// Compared with the fourth content byte of a credit request; these are the ASCII
            /// digits 0, 1 and 2.
            /// </summary>
            private const byte CREDIT_EXEC_BALANCE = 0x30;
            private const byte CREDIT_EXEC_PRODUCT_PRICE = 0x31;
            private const byte CREDIT_EXEC_CLEAR_CREDIT = 0x32;

            /// <summary>
            /// Compared with the fourth content byte of an inquiry; ASCII 0 means check and 1 means
            /// debit.
            /// </summary>
            private const byte INQUIRY_EXEC_CHECK = 0x30;
            private const byte INQUIRY_EXEC_DEBIT = 0x31;

            // Státusz üzenet
            private const byte STATUS_NO_ACTION = 0x30;
            /// <summary>
            /// Sent as single raw bytes in inquiry and status answers.
            /// </summary>
            private const byte STATUS_READY = 0x31;
            private const byte STATUS_BUSY = 0x32;
            private const byte STATUS_ERROR_PAYMENT = 0x33;
            private const byte STATUS_ERROR_INTERFACE = 0x34;

            // Vásárlás állapota
            private const byte VEND_STATE_DISABLED = 0x30;
            /// <summary>
            /// Compared with the raw byte a vend request stores; only the disabled value is checked
            /// directly.
            /// </summary>
            private const byte VEND_STATE_ENABLED = 0x31;

            // Reszponz vend üzenet
            private const byte VEND_DENY = 0x30;
            private const byte VEND_OK = 0x31;
        }
    }
}
