/*
 * Drives a vending machine over a byte-oriented client that uses single-letter commands, and links
 * each card session to backend product events. StartVending opens a session for a card. Depending
 * on mode, task and user id, it logs in, clears or grants credit, and arms a timeout that logs out
 * if nothing happens. In the polling modes, Poll sends a poll command, Process hands the buffered
 * reply to the one packet held in lastPacket, and ProcessPolling routes non-empty replies to the
 * credit or debit handlers. Those handlers ask the backend whether a product may be drawn, or
 * report that it was drawn, and then log out. The exchanges here that wait for a reply run under
 * lockPolling, so only one packet awaits an answer at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using JallaBex.API;
using JallaBex.Events;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.Manager.Resources;
using JallaBex.Rest;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    public static class WMF
    {
        public static class EProtokoll
        {
            /// <summary>
            /// A user id of 0 means no user; it equals USER_ID_NO_USER and is what GetUserId
            /// returns for an all-zero field.
            /// </summary>
            public const byte NoUser = 0;

            /// <summary>
            /// A card session lives in cardNumber and, for some setups, in selectedProduct. Reset
            /// clears them, and Logout also sends the logout command when a user id is configured.
            /// </summary>
            public class Device : PollingDevice, IVendingDevice
            {
                /// <summary>
                /// ASCII encodes the outgoing digit strings and decodes replies into the strings
                /// matched by the regular expressions below.
                /// </summary>
                protected static readonly Encoding encoding = Encoding.ASCII;
                /// <summary>
                /// Serialises the exchanges that wait for a reply, so a poll, a session start and a
                /// timeout logout never overwrite each other's lastPacket.
                /// </summary>
                protected readonly object lockPolling = new object();
                /// <summary>
                /// The single packet awaiting a reply. Send sets it just before writing, and
                /// Process or Close clears it.
                /// </summary>
                private volatile WMF.EProtokoll.Device.Packet lastPacket;
                /// <summary>
                /// Card of the current session. Null or empty means no session, and ProcessPolling
                /// then acknowledges messages without acting on them.
                /// </summary>
                protected volatile string cardNumber;
                /// <summary>
                /// In credit mode outside CheckEntrance this holds the configured product for the
                /// device's lifetime; otherwise it holds the product requested or reported in the
                /// current session.
                /// </summary>
                protected string selectedProduct;

                /// <summary>
                /// Sent with login, logout and user credit commands and compared with the user id
                /// the machine reports; 0 turns login and logout off.
                /// </summary>
                protected readonly byte userId;
                protected readonly DeviceTask deviceTask;

                private readonly Protocol protocolType;
                private readonly bool verifyChecksum;
                private readonly byte? address;

                /// <summary>
                /// Nullable because the protected constructor can take no mode; then Start begins
                /// no polling and StartVending only records the card.
                /// </summary>
                private readonly Mode? mode;

                /// <summary>
                /// Source for the currently armed session timeout; each StartVendingTimeout cancels
                /// it and then replaces it.
                /// </summary>
                private CancellationTokenSource vendingTimeoutTokenSource;

                /// <summary>
                /// Armed once credit has been granted for a product; defaults to 30 seconds.
                /// </summary>
                protected readonly TimeSpan productDrawTimeout;
                /// <summary>
                /// Armed while waiting for the machine to report or request a product; defaults to
                /// 15 seconds.
                /// </summary>
                protected readonly TimeSpan vendingIdleTimeout;

                protected const byte USER_ID_NO_USER = 0;

                /// <summary>
                /// Commands are single ASCII letters, and any data after them is ASCII digits.
                /// </summary>
                protected const byte COMMAND_POLL = (byte)'E';
                protected const byte COMMAND_ACKNOWLEDGE = (byte)'R';
                protected const byte COMMAND_FAILED = (byte)'F';
                protected const byte COMMAND_LOGIN = (byte)'A';
                protected const byte COMMAND_LOGOUT = (byte)'B';
                protected const byte COMMAND_CLEAR_CREDIT = (byte)'C';
                protected const byte COMMAND_CREDIT = (byte)'K';
                protected const byte COMMAND_USER_CREDIT = (byte)'Q';
                protected const byte COMMAND_STORNO = (byte)'S';
                protected const byte COMMAND_USER_STORNO = (byte)'q';

                /// <summary>
                /// The success reply shares its byte with the acknowledge command, and the error
                /// reply shares its byte with the failed command.
                /// </summary>
                protected const byte RESPONSE_OK = (byte)'R';
                protected const byte RESPONSE_ERROR = (byte)'F';

                /// <summary>
                /// First character of a credit request from the machine, and also of the answer
                /// that CreateCreditResponse builds.
                /// </summary>
                protected const char MESSAGE_CREDIT_REQUEST = 'w';

                /// <summary>
                /// Passes a fixed delay of 250 to the base class and every other argument through
                /// unchanged.
                /// </summary>
                public Device(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, DeviceTask task, int requestTimeout, Protocol protocol, byte? address, Mode mode, bool verifyChecksum, string productId, byte userId, TimeSpan? vendingIdleTimeout, TimeSpan? productDrawTimeout)
                    : this(deviceManagerService, settingsService, eventBroker, client, id, name, task, requestTimeout, delay: 250, protocol, address, mode, verifyChecksum, productId, userId, vendingIdleTimeout, productDrawTimeout)
                {
                }

                protected Device(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, DeviceTask task, int requestTimeout, int delay, Protocol protocol, byte? address, Mode? mode, bool verifyChecksum, string productId, byte userId, TimeSpan? vendingIdleTimeout, TimeSpan? productDrawTimeout)
                    : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, delay)
                {
                    // A product id is required unless the mode is Debit or the task is
                    // CheckEntrance; in those two cases the product comes from the machine's
                    // messages.
                    if (mode != Mode.Debit && task != DeviceTask.CheckEntrance)
                    {
                        if (string.IsNullOrEmpty(productId))
                        {
                            throw new ArgumentException("Product id must not be empty!", nameof(productId));
                        }

                        selectedProduct = productId;
                    }

                    // Checksum and COM-port address belong to the external protocol only.
                    // CreateCredit appends the address for that protocol, and IsDebitRequest
                    // expects the trailing checksum character.
                    if (protocol != Protocol.External)
                    {
                        if (verifyChecksum)
                        {
                            throw new ArgumentException("Checksum only allowed for external protocol!", nameof(verifyChecksum));
                        }

                        if (address != null)
                        {
                            throw new ArgumentException("COM-Port address only allowed for external protocol!", nameof(address));
                        }
                    }

                    this.vendingIdleTimeout = vendingIdleTimeout.OrElseGet(() => TimeSpan.FromSeconds(15));
                    this.productDrawTimeout = productDrawTimeout.OrElseGet(() => TimeSpan.FromSeconds(30));

                    this.verifyChecksum = verifyChecksum;
                    protocolType = protocol;
                    deviceTask = task;
                    this.address = address;
                    this.userId = userId;
                    this.mode = mode;
                }

                /// <summary>
                /// Runs under lockPolling so the setup commands and their replies cannot interleave
                /// with a poll, and each command waits up to client.ReadTimeout for its reply.
                /// Example: credit mode, a task other than CheckEntrance, userId 5, product "7" and
                /// the internal protocol send A005, C000 and Q005007 in turn, then arm the product
                /// draw timeout.
                /// </summary>
                public virtual void StartVending(string cardNumber)
                {
                    lock (lockPolling)
                    {
                        this.cardNumber = cardNumber;

                        // In debit mode the machine reports the draw later through polling, so
                        // only the optional login and the idle timeout are needed.
                        if (mode == Mode.Debit)
                        {
                            if (userId != USER_ID_NO_USER)
                            {
                                Send(packet: CreateLogin(userId), verifyChecksum: verifyChecksum).WaitForResult(client.ReadTimeout);
                            }

                            StartVendingTimeout(vendingIdleTimeout);
                        }
                        else if (mode == Mode.Credit)
                        {
                            // CheckEntrance clears any leftover credit and then waits for the
                            // machine to send a credit request, which OnProductVendingRequested
                            // answers.
                            if (deviceTask == DeviceTask.CheckEntrance)
                            {
                                if (userId != USER_ID_NO_USER)
                                {
                                    Send(packet: CreateLogin(userId), verifyChecksum: verifyChecksum).WaitForResult(client.ReadTimeout);
                                }

                                Send(packet: CreateClearCredit(), verifyChecksum: verifyChecksum).WaitForResult(client.ReadTimeout);

                                StartVendingTimeout(vendingIdleTimeout);
                            }
                            else
                            {
                                // Without a user the configured product is credited directly. With
                                // a user, login, clear and user-bound credit are sent in that
                                // order, all before the draw timeout starts.
                                if (userId == USER_ID_NO_USER)
                                {
                                    Send(packet: CreateCredit(selectedProduct), verifyChecksum: verifyChecksum).WaitForResult(client.ReadTimeout);

                                    StartVendingTimeout(productDrawTimeout);
                                }
                                else
                                {
                                    Send(packet: CreateLogin(userId), verifyChecksum: verifyChecksum).WaitForResult(client.ReadTimeout);
                                    Send(packet: CreateClearCredit(), verifyChecksum: verifyChecksum).WaitForResult(client.ReadTimeout);
                                    Send(packet: CreateCredit(selectedProduct, userId), verifyChecksum: verifyChecksum).WaitForResult(client.ReadTimeout);

                                    StartVendingTimeout(productDrawTimeout);
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Polling runs only in Debit, and in Credit with CheckEntrance, the two setups
                /// that expect messages from the machine; the other credit setups only send
                /// commands from StartVending. When polling ends, its task is handed to
                /// ShutdownPolling.
                /// </summary>
                protected override void Start(bool reconnect)
                {
                    if (mode == Mode.Debit)
                    {
                        logger.Verbose("Starting in mode: 'Debit (Zapfdatenanfrage)'");

                        StartPolling().ContinueWith(t => ShutdownPolling(t));
                    }
                    else if (mode == Mode.Credit)
                    {
                        if (deviceTask == DeviceTask.CheckEntrance)
                        {
                            logger.Verbose("Starting in mode: 'Kreditanfrage (Kreditpool)'");

                            StartPolling().ContinueWith(t => ShutdownPolling(t));
                        }
                        else
                        {
                            if (userId == USER_ID_NO_USER)
                            {
                                logger.Verbose("Starting in mode: 'Freier Kredit'");
                            }
                            else
                            {
                                logger.Verbose("Starting in mode: 'Kellnerbezogener Kredit'");
                            }
                        }
                    }
                }

                /// <summary>
                /// Stops polling and waits for it first, so no poll is in flight while the session
                /// is reset and the pending packet is dropped; the base class closes last.
                /// </summary>
                protected override void Close(bool reconnect)
                {
                    StopPolling()?.WaitOne();

                    Reset();

                    // A packet still waiting for a reply has its handle disposed and is dropped,
                    // so no later reply is handed to it.
                    if (lastPacket != null)
                    {
                        lastPacket.Handle.Dispose();
                        lastPacket = null;
                    }

                    base.Close(reconnect);
                }

                /// <summary>
                /// Handles a credit request in CheckEntrance. It records the requested product,
                /// asks the backend whether the card may draw it, answers the machine with the
                /// authorized count (0 when refused) and, when authorized, reports the draw result.
                /// It is reached from Poll, so lockPolling is held throughout, and any other mode
                /// or task throws while the finally block still logs out.
                /// </summary>
                protected virtual void OnProductVendingRequested(Match match)
                {
                    // Stays true unless the backend reports that confirmation is required; then
                    // the card and session are kept and the idle timeout restarts, so a later
                    // request can follow.
                    bool shouldLogout = true;

                    try
                    {
                        // Stopped first so the timeout cannot log out while the backend call is
                        // pending.
                        StopVendingTimeout();

                        if (mode != Mode.Credit)
                        {
                            throw new Exception("Unsupported message!");
                        }

                        var userId = GetUserId(match);
                        // Leading zeros are removed to give the backend form: "007" becomes "7",
                        // which CreateCreditResponse pads back to three digits.
                        var productId = match.Groups["productId"].Value.TrimStart('0');
                        var count = Byte.Parse(match.Groups["count"].Value);

                        if (deviceTask == DeviceTask.CheckEntrance)
                        {
                            // Stored so that the product comparison in OnVendingEnded checks
                            // against this request.
                            selectedProduct = productId;

                            if (count == 1)
                            {
                                logger.DebugFormat("Requested vending for card '{0}' and product '{1}'", cardNumber, productId);
                            }
                            else
                            {
                                logger.DebugFormat("Requested vending for card '{0}' and product '{1}' with count '{2}'", cardNumber, productId, count);
                            }

                            // A user mismatch is only logged, and processing continues.
                            if (this.userId != userId)
                            {
                                logger.WarnFormat("Wrong user! (expected={0}, actual={1})", this.userId, userId);
                            }

                            bool isAuthorized = false;

                            // Blocks until the backend call finishes; isAuthorized stays false on
                            // any error and is set only from a success response.
                            SendEventAsync<ProductSelectionResponseDto>(
                                deviceEvent: new ProductSelectionRequestDto
                                {
                                    CardInformation = cardNumber,
                                    CardType = JallaBex.Device.API.CardType.Number,

                                    ProductId = productId,
                                    Count = count,
                                },
                                successCallback: response =>
                                {
                                    isAuthorized = response.IsAuthorized;
                                },
                                errorCallback: errors =>
                                {
                                    // ReSharper disable AccessToModifiedClosure

                                    if (MessageCode.Contains(errors, "message.entrance.check.confirmation.required"))
                                    {
                                        StartVendingTimeout(vendingIdleTimeout);

                                        shouldLogout = false;
                                    }
                                    errors.ForEach(error => logger.Error(error.Message));

                                    // ReSharper restore AccessToModifiedClosure

                                    isAuthorized = false;
                                }).Wait();

                            string responseMessage;

                            // Sent without a checksum and without a command byte.
                            // CreateCreditResponse throws for the external protocol, so with that
                            // protocol this path ends in an exception and a logout.
                            Send(packet: CreateCreditResponse(productId, userId, count, isAuthorized)).
                                WaitForResult(out responseMessage, client.ReadTimeout);

                            if (isAuthorized)
                            {
                                // The draw counts as successful only when every character of the
                                // machine's reply is the OK byte.
                                OnVendingEnded(productId, userId, count, responseMessage.All(c => c == (char)RESPONSE_OK));
                            }
                        }
                        else
                        {
                            throw new Exception("Unsupported message!");
                        }
                    }
                    finally
                    {
                        if (shouldLogout)
                        {
                            Logout();
                        }
                    }
                }

                /// <summary>
                /// Handles a debit message that reports a completed draw. It verifies the optional
                /// checksum, extracts user and product, and reports one unit as drawn; the finally
                /// block logs out whether or not parsing succeeds.
                /// </summary>
                protected virtual void OnVendingEnded(Match match)
                {
                    try
                    {
                        StopVendingTimeout();

                        if (mode != Mode.Debit)
                        {
                            throw new Exception("Unsupported message!");
                        }

                        if (verifyChecksum)
                        {
                            // The expected checksum is the XOR of the digits in group 1; Single
                            // throws unless the checksum group decodes to exactly one byte.
                            var checksum = encoding.GetBytes(match.Groups["checksum"].Value).Single();
                            var calculated = CalculateChecksum(encoding.GetBytes(match.Groups[1].Value));

                            if (calculated != checksum)
                            {
                                throw new Exception("Checksum verification failed!");
                            }
                        }

                        var userId = GetUserId(match);
                        var productId = match.Groups["productId"].Value.TrimStart('0');
                        // Debit messages carry no count, so one unit is assumed.
                        byte count = 1;

                        // The internal protocol numbers products one lower than the backend: "041"
                        // is trimmed to "41" and reported as "42".
                        if (protocolType == Protocol.Internal)
                        {
                            productId = (Int32.Parse(productId) + 1).ToString();
                        }

                        OnVendingEnded(productId, userId, count, success: true);
                    }
                    finally
                    {
                        Logout();
                    }
                }

                /// <summary>
                /// Logs the result. For a successful draw it warns on a product or user mismatch,
                /// then posts a usage event and waits for the backend; a failed draw posts nothing.
                /// </summary>
                private void OnVendingEnded(string productId, byte userId, byte count, bool success)
                {
                    if (count == 1)
                    {
                        if (success)
                        {
                            logger.DebugFormat("Vending ended for card '{0}' and product '{1}' with status: '{2}'", cardNumber, productId, "Successfull");
                        }
                        else
                        {
                            logger.DebugFormat("Vending ended for card '{0}' and product '{1}' with status: '{2}'", cardNumber, productId, "Error");
                        }
                    }
                    else
                    {
                        if (success)
                        {
                            logger.DebugFormat("Vending ended for card '{0}' and product '{1}' with count '{2}' and status: '{3}'", cardNumber, productId, count, "Successfull");
                        }
                        else
                        {
                            logger.DebugFormat("Vending ended for card '{0}' and product '{1}' with count '{2}' and status: '{3}'", cardNumber, productId, count, "Error");
                        }
                    }

                    if (success)
                    {
                        if (selectedProduct != productId)
                        {
                            logger.WarnFormat("Wrong product! (expected={0}, actual={1})", selectedProduct, productId);
                        }

                        if (this.userId != userId)
                        {
                            logger.WarnFormat("Wrong user! (expected={0}, actual={1})", this.userId, userId);
                        }

                        SendEventAsync(
                            deviceEvent: new ProductUsageRequestDto
                            {
                                CardInformation = cardNumber,
                                CardType = JallaBex.Device.API.CardType.Number,

                                ProductId = productId,
                                Count = count,
                            },
                            errorCallback: errors => errors.ForEach(error => logger.Error(error.Message))
                        ).Wait();

                    }
                }

                /// <summary>
                /// Each poll sends E and waits up to client.ReadTimeout for the reply that Process
                /// delivers. Errors go to HandleException instead of leaving Poll.
                /// </summary>
                protected override void Poll(CancellationToken cancellationToken)
                {
                    lock (lockPolling)
                    {
                        try
                        {
                            byte[] response = Send(
                                packet: CreatePoll()
                            ).WaitForResult(client.ReadTimeout);

                            ProcessPolling(encoding.GetString(response));
                        }
                        catch (Exception exception)
                        {
                            HandleException("Error during polling!", exception);
                        }
                    }
                }

                /// <summary>
                /// There are three cases. An all-zero debit-format reply means nothing to report
                /// and is acknowledged. Any message without an active card is acknowledged and
                /// ignored. Anything else goes to ProcessMessage. The acknowledgements are sent
                /// without waiting for their reply.
                /// </summary>
                protected virtual void ProcessPolling(string response)
                {
                    try
                    {
                        if (IsNullResponse(response))
                        {
                            Send(packet: CreateAcknowledge());
                        }
                        else if (String.IsNullOrEmpty(cardNumber))
                        {
                            logger.Warn("Request without an authenticated user!");

                            Send(packet: CreateAcknowledge());
                        }
                        else
                        {
                            ProcessMessage(response);
                        }
                    }
                    catch (Exception exception)
                    {
                        HandleException("Error processing message!", exception);
                    }
                }

                /// <summary>
                /// Takes everything buffered as one reply and hands it to the packet waiting for
                /// it. With no waiting packet the bytes are discarded. The packet is cleared before
                /// its sender is woken, so the sender's next packet is not cleared.
                /// </summary>
                protected sealed override void Process()
                {
                    var response = buffer.ToArray();

                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose("<< " + response.ToHexString(string.Empty, " "));
                    }

                    // Only the copied number of bytes is removed, so bytes appended after the
                    // snapshot stay for the next call.
                    buffer.RemoveRange(0, response.Length);

                    var packet = lastPacket;
                    if (packet != null)
                    {
                        lastPacket = null;
                        packet.Handle.Set(response);
                    }
                }

                /// <summary>
                /// Credit mode accepts only credit requests and debit mode only debit messages.
                /// Anything else, including any message when the mode is null, reaches the
                /// exception below, which ProcessPolling passes to HandleException.
                /// </summary>
                protected virtual void ProcessMessage(string message)
                {
                    if (mode == Mode.Credit)
                    {
                        Match match;

                        if (IsCreditRequest(message, out match))
                        {
                            OnProductVendingRequested(match);
                            return;
                        }
                    }
                    else if (mode == Mode.Debit)
                    {
                        Match match;

                        if (IsDebitRequest(message, out match))
                        {
                            OnVendingEnded(match);
                            return;
                        }
                    }

                    throw new Exception("Unhandled message: " + message);
                }

                /// <summary>
                /// Overload for packets that never carry a checksum: poll, acknowledge and credit
                /// response.
                /// </summary>
                protected Packet Send(Packet packet)
                {
                    return Send(packet, verifyChecksum: false);
                }

                /// <summary>
                /// Frames the packet as an optional command byte, then the data bytes, then, when
                /// requested, a trailing XOR checksum over both. Returns the same packet so callers
                /// can wait on its handle.
                /// </summary>
                protected Packet Send(Packet packet, bool verifyChecksum)
                {
                    var packetBytes = new List<byte>();

                    if (packet.Command != null)
                    {
                        packetBytes.Add(packet.Command.Value);
                    }

                    if (packet.Data != null)
                    {
                        packetBytes.AddRange(packet.Data);
                    }

                    // A packet with neither a command nor data has nothing to send.
                    if (packetBytes.Count == 0)
                    {
                        throw new InvalidOperationException("Invalid packet!");
                    }

                    if (verifyChecksum)
                    {
                        packetBytes.Add(CalculateChecksum(packetBytes.ToArray()));
                    }

                    var buffer = packetBytes.ToArray();

                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose(">> " + buffer.ToHexString(string.Empty, " "));
                    }

                    try
                    {
                        // Registered before writing so that a reply arriving during the write
                        // still finds its packet, and cleared again if the write throws so that no
                        // reply goes to a packet that was never sent.
                        lastPacket = packet;
                        client.Write(buffer);
                    }
                    catch
                    {
                        lastPacket = null;
                        throw;
                    }

                    return packet;
                }

                /// <summary>
                /// XOR of all bytes, and 0 for an empty buffer. Example: A005 gives 0x41 ^ 0x30 ^
                /// 0x30 ^ 0x35 = 0x74.
                /// </summary>
                protected byte CalculateChecksum(byte[] buffer)
                {
                    byte result = 0;

                    for (var i = 0; i < buffer.Length; i++)
                    {
                        result ^= buffer[i];
                    }

                    return result;
                }

                /// <summary>
                /// "012" gives 12 and "000" gives the no-user value 0; a value above 255 makes
                /// Byte.Parse throw.
                /// </summary>
                protected virtual byte GetUserId(Match match)
                {
                    var value = match.Groups["userId"].Value.TrimStart('0');

                    if (String.IsNullOrEmpty(value))
                    {
                        return USER_ID_NO_USER;
                    }

                    return Byte.Parse(value);
                }

                /// <summary>
                /// Returns false only when the first character is not w. A w message that is not w
                /// followed by three user digits, three product digits and one count digit throws,
                /// and an empty message throws at the index access. Example: "w0120071" gives user
                /// 012, product 007 and count 1.
                /// </summary>
                protected virtual bool IsCreditRequest(string message, out Match result)
                {
                    if (message[0] != MESSAGE_CREDIT_REQUEST)
                    {
                        result = null;
                        return false;
                    }

                    result = Regex.Match(message, "^w(?<userId>\\d{3})(?<productId>\\d{3})(?<count>\\d{1})$");

                    if (!result.Success)
                    {
                        throw new Exception("Invalid message format!");
                    }

                    return true;
                }

                /// <summary>
                /// Returns false on a mismatch instead of throwing. The user field takes two or
                /// three digits, so the total length decides the split: with the external protocol,
                /// "0120042007" gives user 012, product 0042 and table 007, and with nine digits
                /// the user has two. The checksum variant adds one trailing character of any value,
                /// which Singleline lets even be a line break.
                /// </summary>
                protected virtual bool IsDebitRequest(string message, out Match result)
                {
                    if (protocolType == Protocol.External)
                    {
                        if (verifyChecksum)
                        {
                            result = Regex.Match(message, "^((?<userId>\\d{2,3})(?<productId>\\d{4})(?<tableNumber>\\d{3}))(?<checksum>.{1})$", RegexOptions.Singleline);
                        }
                        else
                        {
                            result = Regex.Match(message, "^((?<userId>\\d{2,3})(?<productId>\\d{4})(?<tableNumber>\\d{3}))$");
                        }
                    }
                    else
                    {
                        result = Regex.Match(message, "^((?<userId>\\d{2,3})(?<productId>\\d{3})(?<tableNumber>\\d{3}))$");
                    }

                    if (result.Success)
                    {
                        return true;
                    }

                    result = null;
                    return false;
                }

                /// <summary>
                /// True for a debit-format message whose digits are all zero, such as "000000000"
                /// with the internal protocol. ProcessPolling uses this check in every mode.
                /// </summary>
                protected virtual bool IsNullResponse(string message)
                {
                    Match result;

                    if (IsDebitRequest(message, out result))
                    {
                        return result.Groups[1].Value.All(c => c == '0');
                    }

                    return false;
                }

                /// <summary>
                /// Clears the session first, then logs out a configured user and requires an OK
                /// reply; any other first byte throws.
                /// </summary>
                protected virtual void Logout()
                {
                    Reset();

                    if (userId != USER_ID_NO_USER)
                    {
                        Send(packet: CreateLogout(userId), verifyChecksum: verifyChecksum).WaitForSuccess(client.ReadTimeout);
                    }
                }

                protected virtual void Reset()
                {
                    cardNumber = null;

                    // In credit mode outside CheckEntrance, selectedProduct is the configured
                    // product from the constructor and must survive the reset.
                    if (mode == Mode.Debit || deviceTask == DeviceTask.CheckEntrance)
                    {
                        selectedProduct = null;
                    }
                }

                /// <summary>
                /// Runs under the polling lock, so the logout packet never replaces a poll's
                /// pending packet. A token cancelled while this waited for the lock keeps the
                /// session.
                /// </summary>
                private void AbortVending(CancellationToken token)
                {
                    lock (lockPolling)
                    {
                        if (!token.IsCancellationRequested)
                        {
                            Logout();
                        }
                    }
                }

                private void StartVendingTimeout(TimeSpan timeout)
                {
                    // A timeout still running from an earlier session is cancelled, so it cannot
                    // log out the new one.
                    StopVendingTimeout();

                    vendingTimeoutTokenSource = new CancellationTokenSource();

                    var token = vendingTimeoutTokenSource.Token;

                    // The continuation is registered with the same token, so a cancel before the
                    // delay ends skips AbortVending; AbortVending rechecks the token for a cancel
                    // that arrives while it waits for the lock.
                    Task.Delay(timeout, token).ContinueWith(task => AbortVending(token), token);
                }

                /// <summary>
                /// Cancels the armed timeout, if there is one; the source stays assigned until the
                /// next StartVendingTimeout replaces it.
                /// </summary>
                private void StopVendingTimeout()
                {
                    if (vendingTimeoutTokenSource != null)
                    {
                        if (!vendingTimeoutTokenSource.IsCancellationRequested)
                        {
                            vendingTimeoutTokenSource.Cancel();
                        }
                    }
                }

                protected Packet CreatePoll()
                {
                    return new Packet(COMMAND_POLL);
                }

                protected Packet CreateAcknowledge()
                {
                    return new Packet(COMMAND_ACKNOWLEDGE);
                }

                /// <summary>
                /// Free credit for a product, with the address digits first under the external
                /// protocol. Example: address 2 and product "7" give K2007; the internal protocol
                /// gives K007.
                /// </summary>
                protected Packet CreateCredit(string productId)
                {
                    var builder = new StringBuilder();

                    if (protocolType == Protocol.External)
                    {
                        builder.Append(address.Value);
                    }

                    builder.Append(productId.PadLeft(3, '0'));

                    return new Packet(COMMAND_CREDIT, encoding.GetBytes(builder.ToString()));
                }

                /// <summary>
                /// User-bound credit: the user id as three digits, then the address for the
                /// external protocol, then the product. Example: user 5 and product "12" with the
                /// internal protocol give Q005012.
                /// </summary>
                protected Packet CreateCredit(string productId, byte userId)
                {
                    var builder = new StringBuilder();

                    builder.Append(userId.ToString("D3"));

                    if (protocolType == Protocol.External)
                    {
                        builder.Append(address.Value);
                    }

                    builder.Append(productId.PadLeft(3, '0'));

                    return new Packet(COMMAND_USER_CREDIT, encoding.GetBytes(builder.ToString()));
                }

                /// <summary>
                /// Builds the answer to a credit request in the same layout: w, user, product,
                /// count. A refusal forces the count to 0, and counts above 2 are rejected.
                /// Example: user 12, product "5" and count 1 give w0120051, with no command byte.
                /// </summary>
                protected Packet CreateCreditResponse(string productId, byte userId, byte count, bool isAuthorized)
                {
                    if (!isAuthorized)
                    {
                        count = 0;
                    }

                    if (count > 2)
                    {
                        throw new ArgumentException("Invalid count!");
                    }

                    if (protocolType == Protocol.External)
                    {
                        throw new InvalidOperationException("Not supported for external protocol!");
                    }

                    var builder = new StringBuilder();
                    builder.Append(MESSAGE_CREDIT_REQUEST);
                    builder.Append(userId.ToString("D3"));
                    builder.Append(productId.PadLeft(3, '0'));
                    builder.Append(count);

                    var message = builder.ToString();

                    return new Packet(encoding.GetBytes(message));
                }

                /// <summary>
                /// Always sends C followed by the digits 000.
                /// </summary>
                protected Packet CreateClearCredit()
                {
                    return new Packet(COMMAND_CLEAR_CREDIT, encoding.GetBytes("000"));
                }

                protected Packet CreateFailed()
                {
                    return new Packet(COMMAND_FAILED);
                }

                /// <summary>
                /// The login data is the user id as three digits, so 5 becomes A005; CreateLogout
                /// builds the same form with B.
                /// </summary>
                protected Packet CreateLogin(byte userId)
                {
                    var data = userId.ToString("D3");

                    return new Packet(COMMAND_LOGIN, encoding.GetBytes(data));
                }

                protected Packet CreateLogout(byte userId)
                {
                    var data = userId.ToString("D3");

                    return new Packet(COMMAND_LOGOUT, encoding.GetBytes(data));
                }

                /// <summary>
                /// One request plus the handle through which Process delivers its reply. Command is
                /// null for raw data packets such as the credit response.
                /// </summary>
                protected sealed class Packet
                {
                    public readonly ResultWaitHandle<byte[]> Handle = new ResultWaitHandle<byte[]>();

                    public readonly byte? Command;
                    public readonly byte[] Data;

                    public Packet(byte command)
                        : this(command, null)
                    {}

                    public Packet(byte[] data)
                        : this(null, data)
                    {}

                    public Packet(byte? command, byte[] data)
                    {
                        Command = command;
                        Data = data;
                    }

                    public byte[] WaitForResult()
                    {
                        return Handle.WaitForResult();
                    }

                    public byte[] WaitForResult(int timeout)
                    {
                        return Handle.WaitForResult(timeout);
                    }

                    public void WaitForResult(out string message)
                    {
                        var bytes = WaitForResult();

                        message = encoding.GetString(bytes);
                    }

                    public void WaitForResult(out string message, int timeout)
                    {
                        var bytes = WaitForResult(timeout);

                        message = encoding.GetString(bytes);
                    }

                    /// <summary>
                    /// Requires the first reply byte to be the OK byte; any other value throws, and
                    /// so does an empty reply at the index access.
                    /// </summary>
                    public byte[] WaitForSuccess()
                    {
                        var bytes = WaitForResult();

                        if (bytes[0] != RESPONSE_OK)
                        {
                            throw new Exception("Unhandled response!");
                        }

                        return bytes;
                    }

                    public byte[] WaitForSuccess(int timeout)
                    {
                        var bytes = WaitForResult(timeout);

                        if (bytes[0] != RESPONSE_OK)
                        {
                            throw new Exception("Unhandled response!");
                        }

                        return bytes;
                    }
                }

                /// <summary>
                /// Sent for a credit request in CheckEntrance; the backend's answer is read into
                /// ProductSelectionResponseDto.
                /// </summary>
                [DataContract]
                private class ProductSelectionRequestDto : CardIdentificationEventDto
                {
                    [DataMember(Name = "productId")] public string ProductId { get; set; }

                    [DataMember(Name = "count")] public byte Count { get; set; }

                    public override string Url { get { return "/rest-api/device/wmf/selection"; } }
                }

                [DataContract]
                private class ProductSelectionResponseDto
                {
                    [DataMember(Name = "isAuthorized")] public bool IsAuthorized { get; set; }
                }

                /// <summary>
                /// Posted after a successful draw to report the product and count used by the card.
                /// </summary>
                [DataContract]
                private class ProductUsageRequestDto : CardIdentificationEventDto
                {
                    [DataMember(Name = "productId")] public string ProductId { get; set; }

                    [DataMember(Name = "count")] public byte Count { get; set; }

                    public override string Url { get { return "/rest-api/device/wmf/usage"; } }
                }
            }

            /// <summary>
            /// In Debit the machine reports completed draws through polling. In Credit the device
            /// grants credit, either directly from StartVending or, in CheckEntrance, in answer to
            /// the machine's requests.
            /// </summary>
            public enum Mode
            {
                Debit,
                Credit
            }

            /// <summary>
            /// External adds a COM-port address to credit commands, allows a checksum and uses
            /// four-digit product ids in debit messages. Internal uses three-digit product ids
            /// there, shifted by one.
            /// </summary>
            public enum Protocol
            {
                Internal,
                External
            }
        }
    }
}
