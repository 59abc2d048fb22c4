/*
 * Parses data from several Promag reader models on top of CardNumberDevice. Each nested class
 * turns the bytes collected in the inherited buffer into card reads and command replies, and
 * passes card numbers to OnCardNumberDetected. ER750, FL20 and PCR300 then answer the
 * authorization result with LED, buzzer or relay commands. ER750 reads fixed-size events from the
 * inherited connection but sends its commands through its own Client, which opens a TCP connection
 * for each batch of commands and hands each reply to the one packet waiting for it. FL20 and
 * PCR300 write text commands on the inherited client and route replies through a single
 * lastCommand slot, so only one waiting command can be outstanding at a time. GP20 and MF7 only
 * report cards and send nothing back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    /// <summary>
    /// Holds the reader classes as nested types. They share no state with each other, only their
    /// common base class.
    /// </summary>
    public static class Promag
    {
        /// <summary>
        /// Card events come in as fixed 42-byte blocks on the inherited connection, which Process
        /// slices up. Outputs, the relay and startup or shutdown LED states are sent through the
        /// private Client, which frames packets and waits for an ACK after each one.
        /// </summary>
        public class ER750 : CardNumberDevice, IRelayDevice
        {
            private static readonly Encoding encoding = Encoding.ASCII;

            /// <summary>
            /// Command channel built from host and port in the constructor. It hides the inherited
            /// client, so every use of client inside ER750 refers to this object and not to the
            /// connection given to the base constructor.
            /// </summary>
            private readonly Client client;

            /// <summary>
            /// Set to 0 in the constructor and never changed, so every addressed (SOH-framed)
            /// packet goes to address 0.
            /// </summary>
            private readonly byte address;

            /// <summary>
            /// Relay pulse length in milliseconds. CreateOutputRelay only accepts 1000 to 255000 ms
            /// and truncates the value to whole seconds.
            /// </summary>
            private readonly ushort relaisTime;

            private readonly bool shouldBeep;

            /// <summary>
            /// Serializes ProcessCardNumber, so two quick card reads run their output sequences one
            /// after the other instead of interleaving.
            /// </summary>
            private readonly object lockCardNumber = new object();

            /// <summary>
            /// Size of every card event on the inherited connection; Process consumes the buffer
            /// only in whole blocks of this size.
            /// </summary>
            private const int EVENT_SIZE = 42;

            /// <summary>
            /// Start value for CalculateChecksum; together with CRC_POLYNOM this gives a
            /// right-shifting (reflected) 16-bit CRC.
            /// </summary>
            private const ushort CRC_PRESET = 0xFFFF;

            private const ushort CRC_POLYNOM = 0xA001;

            /// <summary>
            /// Starts addressed frames, which carry a length byte and a CRC.
            /// </summary>
            private const byte SOH = 0x01;

            /// <summary>
            /// Starts unaddressed frames, which end with CR and carry no checksum.
            /// </summary>
            private const byte STX = 0x02;

            private const byte CR = 0x0D;

            /// <summary>
            /// The status byte ValidateSuccess requires in a reply.
            /// </summary>
            private const byte ACK = 0x06;

            private const byte NAK = 0x15;

            /// <summary>
            /// Sent in unaddressed frames with the output code written as ASCII decimal digits.
            /// </summary>
            private const byte COMMAND_OUTPUT = 0x4A;

            private const byte COMMAND_SET_RELAY = 0x11;

            private const byte COMMAND_RESET = 0x1E;

            /// <summary>
            /// Output codes for CreateOutput. They go over the wire as text, so code 1 travels as
            /// the single character '1'.
            /// </summary>
            private const byte OUTPUT_LED_NONE = 0;

            private const byte OUTPUT_LED_GREEN_ON = 1;

            private const byte OUTPUT_LED_GREEN_OFF = 2;

            private const byte OUTPUT_LED_RED_ON = 3;

            private const byte OUTPUT_LED_RED_OFF = 4;

            private const byte OUTPUT_BUZZER_SINGLE = 5;

            private const byte OUTPUT_BUZZER_TRIPPLE = 6;

            private const byte OUTPUT_SUCCESS = 7;

            private const byte OUTPUT_ERROR = 8;

            private const byte OUTPUT_LED_YELLOW = 9;

            /// <summary>
            /// relaisTime is not checked here. An out-of-range value only surfaces as
            /// ArgumentOutOfRangeException when the first relay packet is built, in ActivateRelay
            /// or for an authorized card.
            /// </summary>
            public ER750(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, JallaBex.Device.IO.TcpClient client, Int64 id, String name, String host, Int32 port, UInt16 relaisTime, Int32 requestTimeout, Boolean shouldBeep, Boolean leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
                // Opens its own connection to host and port and logs through the inherited logger.
                this.client = new Client(logger, host, port);
                this.relaisTime = relaisTime;
                this.shouldBeep = shouldBeep;
                this.address = 0;
            }

            /// <summary>
            /// Pulses the relay for relaisTime and, when shouldBeep is set, beeps once. Both steps
            /// run inside one Client.Send batch, and each waits for an ACK reply or throws.
            /// </summary>
            public void ActivateRelay(ActivateRelayCommand command)
            {
                client.Send(connection =>
                {
                    connection.Send(CreateOutputRelay(TimeSpan.FromMilliseconds(relaisTime))).WaitForSuccess(connection.ReadTimeout);

                    if (shouldBeep)
                    {
                        connection.Send(CreateOutput(OUTPUT_BUZZER_SINGLE)).WaitForSuccess(connection.ReadTimeout);
                    }
                });
            }

            public void ReadRelayInfo(ReadRelayInfoCommand command)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// The base class starts first; the LEDs are then cleared and green is switched on as
            /// the idle state. Any failure to get an ACK throws out of Start.
            /// </summary>
            protected override void Start(Boolean reconnect)
            {
                base.Start(reconnect);

                client.Send(connection =>
                {
                    connection.Send(CreateOutput(OUTPUT_LED_NONE)).WaitForSuccess(connection.ReadTimeout);
                    connection.Send(CreateOutput(OUTPUT_LED_GREEN_ON)).WaitForSuccess(connection.ReadTimeout);
                });
            }

            /// <summary>
            /// Switches the LEDs off before the base closes. Errors are swallowed so that
            /// base.Close always runs, even when the device cannot be reached.
            /// </summary>
            protected override void Close(Boolean reconnect)
            {
                try
                {
                    client.Send(connection =>
                    {
                        connection.Send(CreateOutput(OUTPUT_LED_NONE)).WaitForSuccess(connection.ReadTimeout);
                    });
                }
                catch { }

                base.Close(reconnect);
            }

            /// <summary>
            /// Asks the device for a status block over UDP and builds the description from it.
            /// Example: status bytes 15..18 of 04 03 02 01 are reversed to 01 02 03 04, which gives
            /// firmware version 1.2.3.4.
            /// </summary>
            protected override void InitializeDeviceInformation()
            {
                using (var locator = new DeviceLocator(client.ReadTimeout, client.WriteTimeout))
                {
                    var status = locator.GetDeviceStatus(client.RemoteEndPoint.Address);

                    var version = ToVersion(status.GetRange(15, 4).Reverse().ToArray());
                    // The name is read as ASCII from bytes 19..53 up to the first zero byte, and
                    // every ':' is replaced by '-'.
                    var deviceName = encoding.GetString(status.GetRange(19, 35).TakeWhile(c => c != 0).ToArray()).Replace(":", "-");

                    UpdateDeviceInformation(String.Format("Promag ER750 (Application {0}; Firmware {1})", deviceName, version));
                }
            }

            /// <summary>
            /// Drops any partial event, so bytes received after a reconnect are again cut on
            /// 42-byte boundaries.
            /// </summary>
            protected override void OnConnectionLost()
            {
                buffer.Clear();
            }

            /// <summary>
            /// Takes whole 42-byte events off the front of the buffer; a shorter remainder stays in
            /// the buffer for a later call. Any exception ends the loop and goes to
            /// HandleException, and events already removed are not retried.
            /// </summary>
            protected override void Process()
            {
                try
                {
                    while (buffer.Count >= EVENT_SIZE)
                    {
                        var message = buffer.GetRange(0, EVENT_SIZE).ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + message.ToHexString());
                        }

                        // Removes the event before it is parsed, so an event that fails to parse
                        // is dropped instead of being read again.
                        buffer.RemoveRange(0, EVENT_SIZE);

                        // Byte 5 holds the UID length and the UID starts at byte 6. Example: a
                        // length of 4 takes bytes 6..9 and converts them to a decimal string.
                        var cardNumberLength = message[5];
                        var cardNumberBytes = message.GetRange(6, cardNumberLength);

                        var cardNumber = ConvertCardNumber(cardNumberBytes, leadingZeros);

                        // Handled off this thread, because SetOutputs sleeps for up to 2.5 seconds
                        // and waits for device replies.
                        TaskUtils.ProcessAsync(() => ProcessCardNumber(cardNumber));
                    }
                }
                catch (Exception ex)
                {
                    HandleException("Error while processing event!", ex);
                }
            }

            /// <summary>
            /// Runs the authorization and the output sequence under lockCardNumber. A failure in
            /// either step is reported through HandleException and does not reach the caller.
            /// </summary>
            private void ProcessCardNumber(String cardNumber)
            {
                lock (lockCardNumber)
                {
                    try
                    {
                        var isAuthorized = OnCardNumberDetected(cardNumber);

                        SetOutputs(isAuthorized);
                    }
                    catch (Exception ex)
                    {
                        HandleException("Error processing card number!", ex);
                    }
                }
            }

            /// <summary>
            /// Sends the whole feedback sequence in one connection batch. Because Client.Send holds
            /// its lock throughout, including the sleeps, an ActivateRelay call made at the same
            /// time waits until the sequence ends. Granted: LEDs off, relay pulse, optional single
            /// beep, then green again after 500 ms. Denied: LEDs off, red on, optional triple beep,
            /// then after 2.5 s back to LEDs off and green.
            /// </summary>
            private void SetOutputs(Boolean isAuthorized)
            {
                client.Send(connection =>
                {
                    if (isAuthorized)
                    {
                        connection.Send(CreateOutput(OUTPUT_LED_NONE)).WaitForSuccess(connection.ReadTimeout);
                        connection.Send(CreateOutputRelay(TimeSpan.FromMilliseconds(relaisTime))).WaitForSuccess(connection.ReadTimeout);

                        if (shouldBeep)
                        {
                            connection.Send(CreateOutput(OUTPUT_BUZZER_SINGLE)).WaitForSuccess(connection.ReadTimeout);
                        }

                        // Leaves the green LED off for half a second as a visible sign of access
                        // before returning to the idle green.
                        Thread.Sleep(500);
                        connection.Send(CreateOutput(OUTPUT_LED_GREEN_ON)).WaitForSuccess(connection.ReadTimeout);
                    }
                    else
                    {
                        connection.Send(CreateOutput(OUTPUT_LED_NONE)).WaitForSuccess(connection.ReadTimeout);
                        connection.Send(CreateOutput(OUTPUT_LED_RED_ON)).WaitForSuccess(connection.ReadTimeout);

                        if (shouldBeep)
                        {
                            connection.Send(CreateOutput(OUTPUT_BUZZER_TRIPPLE)).WaitForSuccess(connection.ReadTimeout);
                        }

                        // Keeps the red LED on for 2.5 seconds before restoring the idle state.
                        Thread.Sleep(2500);
                        connection.Send(CreateOutput(OUTPUT_LED_NONE)).WaitForSuccess(connection.ReadTimeout);
                        connection.Send(CreateOutput(OUTPUT_LED_GREEN_ON)).WaitForSuccess(connection.ReadTimeout);
                    }
                });
            }

            /// <summary>
            /// Bitwise reflected CRC-16 over buffer[index .. index+count-1]: each byte is XORed
            /// into the low bits, then eight right shifts follow, and CRC_POLYNOM is XORed in
            /// whenever the bit shifted out is 1. With count 0 it returns CRC_PRESET unchanged.
            /// </summary>
            private static UInt16 CalculateChecksum(IList<Byte> buffer, Int32 index, Int32 count)
            {
                UInt16 crc = CRC_PRESET;

                for (var i = index; i < index + count; i++)
                {
                    crc ^= buffer[i];

                    for (var j = 0; j < 8; j++)
                    {
                        if ((crc & 1) != 0)
                        {
                            crc = (UInt16)((crc >> 1) ^ CRC_POLYNOM);
                        }
                        else
                        {
                            crc >>= 1;
                        }
                    }
                }

                return crc;
            }

            private String ConvertCardNumber(Byte[] uid, Boolean leadingZeros)
            {
                return BigEndianConverter.ToDecimalString(uid, leadingZeros);
            }

            /// <summary>
            /// Needs exactly four bytes, taken in order as major, minor, build and revision; any
            /// other length throws ArgumentException.
            /// </summary>
            private static Version ToVersion(byte[] input)
            {
                if (input.Length == 4)
                {
                    return new Version(input[0], input[1], input[2], input[3]);
                }

                throw new ArgumentException("Invalid input!", "input");
            }

            /// <summary>
            /// Writes the output code as ASCII decimal text in an unaddressed packet. Example:
            /// OUTPUT_LED_RED_ON (3) becomes the data byte 0x33, framed as 02 4A 33 0D.
            /// </summary>
            private Packet CreateOutput(Byte output)
            {
                return new Packet(COMMAND_OUTPUT, encoding.GetBytes(output.ToString()));
            }

            /// <summary>
            /// Accepts 1 to 255 seconds, and the cast truncates any fraction. Example: 1500 ms is
            /// 1.5 s, which passes the check and is sent as 1. 999 ms and 255001 ms both throw. The
            /// data is a zero byte followed by the seconds byte.
            /// </summary>
            private Packet CreateOutputRelay(TimeSpan duration)
            {
                if (duration.TotalSeconds < 1 || duration.TotalSeconds > 255)
                {
                    throw new ArgumentOutOfRangeException("duration");
                }

                return new Packet(address, COMMAND_SET_RELAY, new Byte[] { 0, (Byte)duration.TotalSeconds });
            }

            /// <summary>
            /// Owns a separate TCP connection that is opened for each Send batch and closed
            /// afterwards. Replies arrive through DataReceived and are handed to the one pending
            /// WaitHandle.
            /// </summary>
            private class Client
            {
                private readonly Object lockConnection = new object();

                private readonly ILog logger;

                /// <summary>
                /// Collects the bytes of the current receipt only; Process empties it after each
                /// one.
                /// </summary>
                private readonly List<Byte> buffer;

                private readonly JallaBex.Device.IO.TcpClient client;

                public Client(ILog logger, String host, Int32 port)
                {
                    this.client = new JallaBex.Device.IO.TcpClient(host, port);
                    this.buffer = new List<Byte>();
                    this.logger = logger;
                }

                /// <summary>
                /// The packet currently waiting for a reply. Connection.Send sets it, Process reads
                /// and clears it, so at most one reply is awaited at a time.
                /// </summary>
                private ResultWaitHandle<Byte[]> WaitHandle { get; set; }

                private Boolean IsConnected => client.IsConnected;

                public Int32 ReadTimeout => client.ReadTimeout;

                public Int32 WriteTimeout => client.WriteTimeout;

                public IPEndPoint RemoteEndPoint => client.RemoteEndPoint;

                /// <summary>
                /// Under lockConnection it connects if needed, runs the whole batch, then
                /// unsubscribes and disconnects. No connection is kept between batches, and the
                /// lock keeps batches from different threads from overlapping.
                /// </summary>
                public void Send(Action<Connection> action)
                {
                    lock (lockConnection)
                    {
                        if (!client.IsConnected)
                        {
                            client.Connect();
                            // Subscribed only after a successful Connect; if Connect throws, no
                            // handler is attached and the lock is released by the exception.
                            client.DataReceived += Client_DataReceived;
                        }

                        try
                        {
                            action(new Connection(this));
                        }
                        finally
                        {
                            // Runs even when the action throws, so a failed wait for a reply still
                            // closes the connection.
                            if (client.IsConnected)
                            {
                                client.DataReceived -= Client_DataReceived;
                                client.Disconnect();
                            }
                        }
                    }
                }

                /// <summary>
                /// Each receipt is appended and then processed at once, so every DataReceived call
                /// is treated as one complete reply.
                /// </summary>
                private void Client_DataReceived(Object sender, JallaBex.Device.IO.DataReceivedEventArgs e)
                {
                    buffer.AddRange(e.Data);

                    Process();
                }

                /// <summary>
                /// Hands everything in the buffer to the waiting packet as a single reply, without
                /// looking for frame boundaries. If no packet is waiting, the bytes are only
                /// logged. The finally block empties the buffer in both cases.
                /// </summary>
                private void Process()
                {
                    try
                    {
                        var message = buffer.ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + message.ToHexString());
                        }

                        // Cleared before it is set, so the woken sender's next wait handle is
                        // not cleared.
                        var waitHandle = WaitHandle;
                        WaitHandle = null;
                        waitHandle?.Set(message);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error processing message!", ex);
                    }
                    finally
                    {
                        buffer.Clear();
                    }
                }

                /// <summary>
                /// Logs the outgoing frame as hex when verbose logging is on, then writes it to the
                /// TCP client.
                /// </summary>
                private void Write(Byte[] buffer)
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose(">> " + buffer.ToHexString());
                    }

                    client.Write(buffer);
                }

                /// <summary>
                /// Passed to the Send action. It frames packets and registers the packet's wait
                /// handle before writing, and only works while the owning Client is connected.
                /// </summary>
                public class Connection
                {
                    private readonly Client client;

                    public Connection(Client client)
                    {
                        this.client = client;
                    }

                    public Int32 ReadTimeout => client.ReadTimeout;

                    public Int32 WriteTimeout => client.WriteTimeout;

                    /// <summary>
                    /// Addressed packets become SOH, address, command, length, data and a two-byte
                    /// CRC. Unaddressed packets become STX, command, data and CR. The returned
                    /// packet lets the caller chain WaitForSuccess.
                    /// </summary>
                    public Packet Send(Packet packet)
                    {
                        if (!client.IsConnected)
                        {
                            throw new InvalidOperationException("Not connected");
                        }

                        var dataLength = packet.Data?.Length ?? 0;

                        var buffer = new List<Byte>();

                        if (packet.Address != null)
                        {
                            buffer.Add(SOH);
                            buffer.Add(packet.Address.Value);
                            buffer.Add(packet.Command);

                            // The length travels in one byte, so more than 255 data bytes cannot
                            // be framed.
                            if (dataLength > byte.MaxValue)
                            {
                                throw new InvalidOperationException("Data too big");
                            }

                            buffer.Add((Byte)dataLength);

                            if (dataLength > 0)
                            {
                                buffer.AddRange(packet.Data);
                            }

                            // The CRC covers everything after SOH: address, command, length and
                            // data. Example: the relay packet for 3 seconds is 01 00 11 02 00 03,
                            // and the CRC is computed over 00 11 02 00 03.
                            var checksum = CalculateChecksum(buffer, 1, buffer.Count - 1);

                            // The two checksum bytes are appended in the order
                            // BigEndianConverter.GetBytes returns them.
                            buffer.AddRange(BigEndianConverter.GetBytes(checksum));
                        }
                        else
                        {
                            buffer.Add(STX);
                            buffer.Add(packet.Command);

                            if (dataLength > 0)
                            {
                                buffer.AddRange(packet.Data);
                            }

                            buffer.Add(CR);
                        }

                        var bytes = buffer.ToArray();

                        try
                        {
                            // Registered before the write, so a reply that arrives on the receive
                            // thread while Write is still running finds its handle.
                            client.WaitHandle = packet.Handle;
                            client.Write(bytes);
                        }
                        catch
                        {
                            // Unregisters the handle when the write fails, so a later reply is not
                            // delivered to a packet nobody waits on, and rethrows.
                            client.WaitHandle = null;
                            throw;
                        }

                        return packet;
                    }
                }
            }

            /// <summary>
            /// Owns one UDP socket, used for a single status request and reply; Dispose closes the
            /// socket.
            /// </summary>
            private class DeviceLocator : IDisposable
            {
                private static readonly ILog logger = LogFactory.GetLogger(typeof(DeviceLocator));

                private readonly Socket socket;

                private const Byte COMMAND_DISCOVER_TARGET = 0x02;

                public DeviceLocator(Int32 receiveTimeout, Int32 sendTimeout)
                {
                    socket = CreateSocket(receiveTimeout, sendTimeout);
                }

                public void Dispose()
                {
                    socket.Dispose();
                }

                /// <summary>
                /// Sends the fixed discovery request to the device and reads one datagram of up to
                /// 1024 bytes. The reply is cut to the length given in its second byte. Example: 80
                /// bytes received with byte 1 set to 60 returns the first 60 bytes.
                /// </summary>
                public Byte[] GetDeviceStatus(IPAddress address)
                {
                    var commandBytes = new Byte[] { 0xFF, 0x04, COMMAND_DISCOVER_TARGET, 0xFB };

                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose(">> " + commandBytes.ToHexString());
                    }

                    // Goes to UDP port 23 of the address taken from the command client's
                    // RemoteEndPoint.
                    socket.SendTo(commandBytes, new IPEndPoint(address, 23));

                    var receiveBytes = new Byte[1024];

                    // This Socket.Receive overload reports failures through socketError instead of
                    // throwing, so timeouts and other errors are turned into exceptions below.
                    var bytesReceived = socket.Receive(receiveBytes, 0, receiveBytes.Length, SocketFlags.None, out var socketError);
                    if (socketError == SocketError.TimedOut)
                    {
                        throw new TimeoutException();
                    }

                    if (socketError != SocketError.Success)
                    {
                        throw new InvalidOperationException($"Error occurred while receiving data! (code={(int)socketError})");
                    }

                    if (bytesReceived == 0)
                    {
                        throw new InvalidOperationException("No data received!");
                    }

                    // At least two bytes are needed to read the length byte at index 1.
                    if (bytesReceived < 2)
                    {
                        throw new InvalidOperationException("Invalid message received!");
                    }

                    var messageLength = receiveBytes[1];
                    if (bytesReceived < messageLength)
                    {
                        throw new InvalidOperationException("Invalid message received!");
                    }

                    var getStatusBytes = receiveBytes.Take(messageLength).ToArray();
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose("<< " + getStatusBytes.ToHexString());
                    }

                    return getStatusBytes;
                }

                /// <summary>
                /// IPv4 UDP socket; the timeouts passed in are the command client's read and write
                /// timeouts.
                /// </summary>
                private static Socket CreateSocket(Int32 receiveTimeout, Int32 sendTimeout)
                {
                    return new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                    {
                        ReceiveTimeout = receiveTimeout,
                        SendTimeout = sendTimeout,
                    };
                }
            }

            /// <summary>
            /// One command plus its own wait handle. Address decides the framing: null gives STX
            /// and CR framing, a value gives SOH framing with a CRC.
            /// </summary>
            private sealed class Packet
            {
                public readonly Byte? Address;

                public readonly Byte Command;

                public readonly Byte[] Data;

                /// <summary>
                /// Created anew for each packet, so a reply can only complete the packet that was
                /// registered when it arrived.
                /// </summary>
                public readonly ResultWaitHandle<Byte[]> Handle = new ResultWaitHandle<Byte[]>();

                public Packet(Byte command, Byte[] data)
                {
                    this.Address = null;
                    this.Command = command;
                    this.Data = data;
                }

                public Packet(Byte address, Byte command, Byte[] data)
                {
                    this.Address = address;
                    this.Command = command;
                    this.Data = data;
                }

                public Byte[] WaitForResult()
                {
                    return Handle.WaitForResult();
                }

                public Byte[] WaitForResult(Int32 timeout)
                {
                    return Handle.WaitForResult(timeout);
                }

                public Byte[] WaitForSuccess()
                {
                    var result = WaitForResult();

                    ValidateSuccess(result);

                    return result;
                }

                public Byte[] WaitForSuccess(Int32 timeout)
                {
                    var result = WaitForResult(timeout);

                    ValidateSuccess(result);

                    return result;
                }

                /// <summary>
                /// A one-byte reply must be ACK, and a reply longer than two bytes must have ACK at
                /// index 2. Otherwise the method throws with the status byte in hex. Replies of
                /// zero or two bytes pass without a check.
                /// </summary>
                private void ValidateSuccess(byte[] response)
                {
                    if (response.Length == 1)
                    {
                        if (response[0] != ACK)
                        {
                            throw new Exception("Response state: " + response[0].ToHexString("0x"));
                        }
                    }

                    if (response.Length > 2)
                    {
                        if (response[2] != ACK)
                        {
                            throw new Exception("Response state: " + response[2].ToHexString("0x"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads text frames from the inherited client. Frames ending in CR LF ETX are card reads.
        /// Frames ending in a CR that is not followed by LF answer the last command sent.
        /// </summary>
        public class FL20 : CardNumberDevice
        {
            private static readonly Encoding encoding = Encoding.ASCII;

            /// <summary>
            /// Matches either CR LF ETX or a lone CR. The lookahead keeps the CR at the start of CR
            /// LF ETX from being taken as a command-reply terminator.
            /// </summary>
            private static readonly Regex FRAME_END = new Regex(@"(?:\r\n\x03|\r(?!\n))", RegexOptions.Compiled);

            /// <summary>
            /// The one command waiting for a reply. Send sets it and Process completes and clears
            /// it, so overlapping commands would replace each other.
            /// </summary>
            private Packet lastCommand;

            private readonly object lockCardNumber = new object();

            private const String CR = "\r";

            private const Char STX = (Char)0x02;

            private const Byte FRAME_START = 0x02;

            private const String COMMAND_OUTPUT = "J";

            private const String COMMAND_FIRMWARE_VERSION = "V";

            private const String RESPONSE_ACKNOWLEDGE = "A";

            private const Byte OUTPUT_LED_GREEN_ON = 1;

            private const Byte OUTPUT_LED_GREEN_OFF = 2;

            private const Byte OUTPUT_LED_RED_ON = 3;

            private const Byte OUTPUT_LED_RED_OFF = 4;

            private const Byte OUTPUT_BUZZER_SINGLE = 5;

            private const Byte OUTPUT_BUZZER_TRIPPLE = 6;

            public FL20(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, Int64 id, String name, Int32 requestTimeout, Boolean leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            protected override Boolean UseAsyncProcessing => true;

            /// <summary>
            /// Sends V and splits the reply on commas. The first field must be A. Example:
            /// "A,2,1.05" gives "Promag FL20 (Firmware 1.05; Hardware Rev. 2)". With fewer than
            /// three fields, the raw reply is used as the description.
            /// </summary>
            protected override void InitializeDeviceInformation()
            {
                var version = Send(CreateGetFirmwareVersion()).WaitForResult(client.ReadTimeout);

                var parameter = version.Split(',');
                if (parameter.Length < 1)
                {
                    throw new Exception("Invalid response!");
                }

                var response = parameter[0];
                if (response != RESPONSE_ACKNOWLEDGE)
                {
                    throw new Exception("Command failed! (code=" + response + ")");
                }

                if (parameter.Length >= 3)
                {
                    UpdateDeviceInformation("Promag FL20 (Firmware " + parameter[2] + "; Hardware Rev. " + parameter[1] + ")");
                }
                else
                {
                    UpdateDeviceInformation(version);
                }
            }

            /// <summary>
            /// Repeatedly finds the next terminator and removes that frame from the front of the
            /// buffer. The frame is then routed by its separator: a lone CR goes to lastCommand, CR
            /// LF ETX is a card read. An exception ends the pass and goes to HandleException.
            /// </summary>
            protected override void Process()
            {
                try
                {
                    String request = null;
                    String separator = null;

                    int index;
                    while ((index = buffer.IndexOf(FRAME_END, encoding, out separator, out request, 1, false)) != -1)
                    {
                        // A CR as the very last byte may be the start of CR LF ETX. When
                        // WaitForData(50) returns true, the method returns with the buffer
                        // unchanged, so the frame is not consumed as a command reply.
                        if ((index == buffer.Count - 1) && (separator == CR) && WaitForData(50))
                        {
                            return;
                        }

                        // Example: 02 followed by "A,2,1.05" puts the CR at index 9, so a
                        // messageLength of 10 removes the frame together with its terminator.
                        var messageLength = index + separator.Length;

                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + buffer.GetRange(0, messageLength).ToHexString());
                        }

                        try
                        {
                            if (buffer[0] != FRAME_START)
                            {
                                throw new Exception("Invalid message format!");
                            }
                        }
                        finally
                        {
                            // The frame is removed even when its first byte is not STX, so a bad
                            // frame is dropped instead of blocking the buffer on every later pass.
                            buffer.RemoveRange(0, messageLength);
                        }

                        if (separator == CR)
                        {
                            // A reply with no waiting command throws here; the frame has already
                            // been removed from the buffer.
                            if (lastCommand == null)
                            {
                                throw new InvalidOperationException("Last command has already been disposed!");
                            }

                            lastCommand.Handle.Set(request);
                            lastCommand = null;

                        }
                        else
                        {
                            var cardNumber = ConvertCardNumber(request);
                            // Card handling runs off this thread, because SetOutputs waits for
                            // replies that only this Process loop can deliver.
                            TaskUtils.ProcessAsync(() => ProcessCardNumber(cardNumber));
                        }
                    }
                }
                catch (Exception ex)
                {
                    HandleException("Error processing message!", ex);
                }
            }

            /// <summary>
            /// Serializes authorization and feedback for successive cards; failures are reported
            /// through HandleException.
            /// </summary>
            private void ProcessCardNumber(String cardNumber)
            {
                lock (lockCardNumber)
                {
                    try
                    {
                        var isAuthorized = OnCardNumberDetected(cardNumber);

                        SetOutputs(isAuthorized);
                    }
                    catch (Exception ex)
                    {
                        HandleException("Error processing card number!", ex);
                    }
                }
            }

            /// <summary>
            /// Frames the command as STX, the ASCII command and CR, and records it as lastCommand
            /// before writing, so the reply can find it. Example: output 3 is sent as 02 4A 33 0D.
            /// </summary>
            private ResultWaitHandle<String> Send(Packet packet)
            {
                var message = new List<Byte>() { (Byte)STX };
                message.AddRange(encoding.GetBytes(packet.Command + CR));

                try
                {
                    var data = message.ToArray();
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose(">> " + data.ToHexString());
                    }

                    this.lastCommand = packet;

                    client.Write(data);
                }
                catch
                {
                    this.lastCommand = null;
                    throw;
                }

                return packet.Handle;
            }

            /// <summary>
            /// Only a denied card gets a feedback sequence: green off, red on, triple beep, 2.5 s
            /// pause, then red off and green on. Each step waits up to ReadTimeout for its reply.
            /// For an authorized card, nothing is sent.
            /// </summary>
            private void SetOutputs(Boolean isAuthorized)
            {
                if (!isAuthorized)
                {
                    Send(CreateOutput(OUTPUT_LED_GREEN_OFF)).WaitForResult(client.ReadTimeout);
                    Send(CreateOutput(OUTPUT_LED_RED_ON)).WaitForResult(client.ReadTimeout);
                    Send(CreateOutput(OUTPUT_BUZZER_TRIPPLE)).WaitForResult(client.ReadTimeout);

                    Thread.Sleep(2500);

                    Send(CreateOutput(OUTPUT_LED_RED_OFF)).WaitForResult(client.ReadTimeout);
                    Send(CreateOutput(OUTPUT_LED_GREEN_ON)).WaitForResult(client.ReadTimeout);
                }
            }

            private String ConvertCardNumber(String cardNumber)
            {
                return BigEndianConverter.ToDecimalString(cardNumber, leadingZeros);
            }

            private Packet CreateGetFirmwareVersion()
            {
                return new Packet(COMMAND_FIRMWARE_VERSION);
            }

            /// <summary>
            /// Appends the output code as decimal text to J, so OUTPUT_LED_RED_ON gives J3.
            /// </summary>
            private static Packet CreateOutput(Byte output)
            {
                return new Packet(COMMAND_OUTPUT + output.ToString());
            }

            /// <summary>
            /// A text command with its own wait handle, which Process completes with the reply
            /// text.
            /// </summary>
            private sealed class Packet
            {
                public readonly String Command;

                public readonly ResultWaitHandle<String> Handle;

                public Packet(String command)
                {
                    this.Command = command;
                    this.Handle = new ResultWaitHandle<String>();
                }
            }
        }

        /// <summary>
        /// Only reports card numbers. Frames start with STX and end with CR LF ETX, and no commands
        /// are sent to the device.
        /// </summary>
        public class GP20 : CardNumberDevice
        {
            private static readonly Encoding encoding = Encoding.ASCII;

            private const Byte FRAME_START = 0x02;

            private const String FRAME_END = "\r\n\x03";

            public GP20(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, Int64 id, String name, Int32 requestTimeout, Boolean leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            /// <summary>
            /// Removes each complete frame from the front of the buffer and reports its text as a
            /// card number. A frame whose first byte is not STX is still removed, then rejected by
            /// the exception.
            /// </summary>
            protected override void Process()
            {
                try
                {
                    String request = null;

                    int index;
                    while ((index = buffer.IndexOf(FRAME_END, encoding, out request, 1, false)) != -1)
                    {
                        // Example: STX, eight characters, then CR LF ETX puts the terminator at
                        // index 9, so 12 bytes are removed.
                        var messageLength = index + FRAME_END.Length;

                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + buffer.GetRange(0, messageLength).ToHexString());
                        }

                        try
                        {
                            if (buffer[0] != FRAME_START)
                            {
                                throw new Exception("Invalid message format!");
                            }
                        }
                        finally
                        {
                            buffer.RemoveRange(0, messageLength);
                        }

                        var cardNumber = ConvertCardNumber(request);
                        // Called on this thread; the authorization result is not used, and no
                        // feedback is sent.
                        OnCardNumberDetected(cardNumber);
                    }
                }
                catch (Exception ex)
                {
                    HandleException("Error processing message!", ex);
                }
            }

            private String ConvertCardNumber(String cardNumber)
            {
                return BigEndianConverter.ToDecimalString(cardNumber, leadingZeros);
            }
        }

        /// <summary>
        /// Same framing and loop as GP20; the card text is converted with LittleEndianConverter
        /// instead of BigEndianConverter.
        /// </summary>
        public class MF7 : CardNumberDevice
        {
            private static readonly Encoding encoding = Encoding.ASCII;

            private const Byte FRAME_START = 0x02;

            private const String FRAME_END = "\r\n\x03";

            public MF7(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, Int64 id, String name, Int32 requestTimeout, Boolean leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            protected override void Process()
            {
                try
                {
                    String request = null;

                    int index;
                    while ((index = buffer.IndexOf(FRAME_END, encoding, out request, 1, false)) != -1)
                    {
                        var messageLength = index + FRAME_END.Length;

                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + buffer.GetRange(0, messageLength).ToHexString());
                        }

                        try
                        {
                            if (buffer[0] != FRAME_START)
                            {
                                throw new Exception("Invalid message format!");
                            }
                        }
                        finally
                        {
                            buffer.RemoveRange(0, messageLength);
                        }

                        var cardNumber = ConvertCardNumber(request);
                        OnCardNumberDetected(cardNumber);
                    }
                }
                catch (Exception ex)
                {
                    HandleException("Error processing message!", ex);
                }
            }

            /// <summary>
            /// Converts the card text with LittleEndianConverter, honouring leadingZeros.
            /// </summary>
            private String ConvertCardNumber(String cardNumber)
            {
                return LittleEndianConverter.ToDecimalString(cardNumber, leadingZeros);
            }
        }

        /// <summary>
        /// Reads four kinds of frames, told apart by their terminator: CR LF for card reads, CR for
        /// command replies, ESC for card removal, BEL for a button press. Commands go out as bare
        /// ASCII letters.
        /// </summary>
        public class PCR300 : CardNumberDevice
        {
            private static readonly Encoding encoding = Encoding.ASCII;

            /// <summary>
            /// CR LF comes before the lone CR in the alternation, so a complete CR LF is matched as
            /// one separator rather than as a CR followed by a stray LF.
            /// </summary>
            private static readonly Regex FRAME_END = new Regex(@"(?:\r\n|\r|\x1B|\x07)", RegexOptions.Compiled);

            /// <summary>
            /// Only commands created with a wait handle are stored here; output commands leave it
            /// unchanged.
            /// </summary>
            private Packet lastCommand;

            private const String CR = "\r";

            private const String CRLF = "\r\n";

            private const String BEL = "\x07";

            private const String ESC = "\x1B";

            private const Char STX = (Char)0x02;

            private const String COMMAND_DEVICE_NAME = "N";

            private const String COMMAND_FIRMWARE_VERSION = "V";

            private const String COMMAND_RESET = "R";

            private const String OUTPUT_BUZZER_SINGLE = "B";

            private const String OUTPUT_BUZZER_TRIPLE = "A";

            /// <summary>
            /// Serializes ProcessCardNumber across the background tasks started for card reads.
            /// </summary>
            private readonly object lockCardNumber = new object();

            public PCR300(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, Int64 id, String name, Int32 requestTimeout, Boolean leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            protected override Boolean UseAsyncProcessing => true;

            /// <summary>
            /// Asks for the name and then the firmware version one after the other, since only one
            /// reply can be awaited at a time.
            /// </summary>
            protected override void InitializeDeviceInformation()
            {
                var name = Send(CreateGetDeviceName()).WaitForResult(client.ReadTimeout);
                var version = ToVersion(Send(CreateGetFirmwareVersion()).WaitForResult(client.ReadTimeout));

                UpdateDeviceInformation(String.Format("Promag {0} (Firmware {1})", name, version));
            }

            /// <summary>
            /// Consumes frames until no terminator is left, routing each by its separator. Any
            /// exception ends the pass and goes to HandleException.
            /// </summary>
            protected override void Process()
            {
                try
                {
                    String request = null;
                    String separator = null;

                    int index;
                    // Unlike the FL20 and GP20 calls, no extra 1 is passed here; the card and
                    // reply branches below drop the first character with Substring(1).
                    while ((index = buffer.IndexOf(FRAME_END, encoding, out separator, out request, false)) != -1)
                    {
                        // A CR as the last byte may be the first half of CR LF. When
                        // WaitForData(50) returns true, the method returns with the frame still in
                        // the buffer.
                        if ((index == buffer.Count - 1) && (separator == CR) && WaitForData(50))
                        {
                            return;
                        }

                        var messageLength = index + separator.Length;

                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + buffer.GetRange(0, messageLength).ToHexString());
                        }

                        try
                        {
                            // Only card reads and command replies must start with STX; ESC and BEL
                            // frames are not checked.
                            if ((separator == CRLF) || (separator == CR))
                            {
                                if (buffer[0] != STX)
                                {
                                    throw new Exception("Invalid message format!");
                                }
                            }
                        }
                        finally
                        {
                            // The frame is removed before any exception from the check propagates,
                            // so a malformed frame is skipped on the next pass.
                            buffer.RemoveRange(0, messageLength);
                        }

                        if (separator == CRLF)
                        {
                            // Drops the leading character, which the check above required to be
                            // STX.
                            request = request.Substring(1);
                            var cardNumber = ConvertCardNumber(request);

                            TaskUtils.ProcessAsync(() => ProcessCardNumber(cardNumber));
                        }
                        else if (separator == CR)
                        {
                            request = request.Substring(1);

                            // A reply with no waiting command throws; the frame is already
                            // removed.
                            if (lastCommand == null)
                            {
                                throw new InvalidOperationException("Last command has already been disposed!");
                            }

                            lastCommand.Handle.Set(request);
                            lastCommand = null;
                        }
                        else if (separator == ESC)
                        {
                            logger.Verbose("Card lost");
                        }
                        else if (separator == BEL)
                        {
                            logger.Verbose("Button pressed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    HandleException("Error processing message!", ex);
                }
            }

            /// <summary>
            /// Runs authorization and the buzzer reply under lockCardNumber, so concurrent card
            /// reads are handled one at a time.
            /// </summary>
            private void ProcessCardNumber(String cardNumber)
            {
                lock (lockCardNumber)
                {
                    try
                    {
                        var isAuthorized = OnCardNumberDetected(cardNumber);

                        SetOutputs(isAuthorized);
                    }
                    catch (Exception ex)
                    {
                        HandleException("Error processing card number!", ex);
                    }
                }
            }

            /// <summary>
            /// Writes the command text with no STX or CR framing. The packet is recorded as
            /// lastCommand only when it carries a handle. Returns the packet's handle, which is
            /// null for output commands.
            /// </summary>
            private ResultWaitHandle<String> Send(Packet packet)
            {
                var data = encoding.GetBytes(packet.Command);
                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose(">> " + data.ToHexString());
                }

                try
                {
                    if (packet.Handle != null)
                    {
                        lastCommand = packet;
                    }

                    client.Write(data);
                }
                catch
                {
                    lastCommand = null;
                    throw;
                }

                return packet.Handle;
            }

            /// <summary>
            /// Sends B for a granted card and A for a denied one. Output packets have no handle, so
            /// nothing is awaited.
            /// </summary>
            private void SetOutputs(Boolean isAuthorized)
            {
                if (isAuthorized)
                {
                    Send(CreateOutput(OUTPUT_BUZZER_SINGLE));
                }
                else
                {
                    Send(CreateOutput(OUTPUT_BUZZER_TRIPLE));
                }
            }

            private String ConvertCardNumber(String cardNumber)
            {
                return LittleEndianConverter.ToDecimalString(cardNumber, leadingZeros);
            }

            /// <summary>
            /// Splits the reply into pieces of two with Chunk, joins them with dots and parses the
            /// result as a Version. Input that does not parse throws from the Version constructor.
            /// </summary>
            private static Version ToVersion(String input)
            {
                return new Version(String.Join(".", input.Chunk(2)));
            }

            private Packet CreateGetDeviceName()
            {
                return new Packet(COMMAND_DEVICE_NAME);
            }

            private Packet CreateGetFirmwareVersion()
            {
                return new Packet(COMMAND_FIRMWARE_VERSION);
            }

            /// <summary>
            /// Created without a wait handle, so Send neither records it as lastCommand nor returns
            /// anything to wait on.
            /// </summary>
            private static Packet CreateOutput(String output)
            {
                return new Packet(output, null);
            }

            private sealed class Packet
            {
                public readonly String Command;

                public readonly ResultWaitHandle<String> Handle;

                /// <summary>
                /// Commands built this way always get a fresh wait handle, so Process can complete
                /// them with the reply text.
                /// </summary>
                public Packet(String command)
                    : this(command, new ResultWaitHandle<string>())
                {

                }

                public Packet(String command, ResultWaitHandle<String> handle)
                {
                    this.Command = command;
                    this.Handle = handle;
                }
            }
        }
    }
}
