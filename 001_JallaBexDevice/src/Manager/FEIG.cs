/*
 * Drives three families of RFID card readers and reads and writes locker data on transponders. Bus
 * splits one shared connection's byte stream into length-prefixed frames and hands each frame to
 * the client for its address byte. CPR speaks a CRC-16 framed protocol. After reading and
 * rewriting reader configuration blocks in Start, it either queues inventory polls, listens on a
 * TCP notification channel or parses terminated card strings. RW and RWA speak an XOR-checksummed
 * protocol: RW handles serial-number frames as they arrive, while RWA polls synchronously with one
 * outstanding request. Each driver registers a Request before writing its frame, completes that
 * Request's wait handle when the matching reply is parsed, passes detected card numbers to
 * OnCardNumberDetected and drives LEDs, buzzer and relay from the result; LockerSegment, LK and SK
 * read key and date data once through IMegalockDevice, which RWA implements with advanced multijob
 * polls, and write only the date part back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Core;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Segment;
using JallaBex.Device.IO.USB;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    /// <summary>
    /// Groups the shared Request and Response types, the bus multiplexer, the three reader drivers
    /// and the locker segment classes.
    /// </summary>
    public static class FEIG
    {
        /// <summary>
        /// A frame whose first byte equals this value is an advanced frame: bytes 1-2 hold the
        /// total length as a big-endian ushort, and address, command and state follow at 3, 4 and
        /// 5. Any other first byte marks a standard frame whose first byte is itself the total
        /// length, with address, command and state at 1, 2 and 3.
        /// </summary>
        private const byte ADVANCED_PROTOCOL_FRAME_START = 2;

        /// <summary>
        /// One outgoing command: device address, command code and optional payload. The sender
        /// registers it in its pending list (or lastCommand) before writing, and the receive path
        /// completes Handle with the parsed Response; callers that need the reply block on
        /// Handle.WaitForResult.
        /// </summary>
        private sealed class Request
        {
            public readonly byte Address;
            public readonly byte Command;
            public readonly byte[] Data;
            /// <summary>
            /// Each Request gets its own wait handle, so a reply completes only the request it was
            /// matched to.
            /// </summary>
            public readonly ResultWaitHandle<Response> Handle = new ResultWaitHandle<Response>();

            public Request(byte address, byte command)
            {
                Address = address;
                Command = command;
                // Every Send method treats a null payload and an empty payload alike: no data
                // bytes are framed.
                Data = null;
            }

            public Request(byte address, byte command, byte[] data)
            {
                Address = address;
                Command = command;
                Data = data;
            }
        }

        /// <summary>
        /// A reply that passed checksum verification: the echoed command, the reader's status byte
        /// and the payload between header and checksum, which is null when the frame carries no
        /// payload bytes.
        /// </summary>
        private sealed class Response
        {
            public readonly byte Command;
            public readonly byte[] Content;
            public readonly byte State;

            public Response(byte command, byte state, byte[] content)
            {
                Command = command;
                Content = content;
                State = state;
            }
        }

        /// <summary>
        /// Lets several addressed devices share one connection: Process cuts the buffered stream
        /// into frames and routes each one by its address byte through OnDataReceived.
        /// </summary>
        public class Bus : BaseClient.Bus
        {
            /// <summary>
            /// One Bus per connection, found by connection equality; entries are added in
            /// GetInstance and nothing here removes them.
            /// </summary>
            private static readonly List<Bus> instances = new List<Bus>();

            public static Bus GetInstance(BaseClient connection)
            {
                // SingleOrDefault would throw if two entries had equal connections; adding a bus
                // only after a failed lookup keeps at most one per connection.
                var instance = instances.SingleOrDefault(bus => bus.connection.Equals(connection));
                if (instance == null)
                {
                    instance = new Bus(connection);
                    instances.Add(instance);
                }
                return instance;
            }

            /// <summary>
            /// Length of the frame at the head of buffer, or -1 when it still has to be read from
            /// the header. Keeping it between Process calls lets a frame that arrives in pieces be
            /// finished on a later call.
            /// </summary>
            private int packetSize = -1;

            private Bus(BaseClient connection) : base(connection, 5)
            {
            }

            protected override void Process()
            {
                try
                {
                    // The frame type is taken from the first buffered byte and applies to every
                    // frame drained in this call.
                    var useAdvancedProtocolFrame = buffer[0] == ADVANCED_PROTOCOL_FRAME_START;
                    if (packetSize == -1)
                    {
                        // For example, a buffer starting 02 00 0C gives a 12-byte advanced frame,
                        // and a buffer starting 07 gives a 7-byte standard frame.
                        packetSize = useAdvancedProtocolFrame
                            ? BigEndianConverter.ToUInt16(buffer, 1)
                            : buffer[0];
                    }
                    // The loop waits until the whole frame is buffered. The packetSize > 0 guard
                    // stops it on a zero length, which would remove nothing and never end.
                    while (buffer.Count >= packetSize && packetSize > 0)
                    {
                        try
                        {
                            // The inherited clearToSend event is set before dispatch, so it is
                            // signalled even when OnDataReceived throws.
                            this.clearToSend.Set();
                            var data = buffer.Take(packetSize).ToArray();
                            // The address byte sits at index 3 in an advanced frame and at index 1
                            // in a standard one.
                            var address = data[useAdvancedProtocolFrame ? 3 : 1];
                            OnDataReceived(address, data);
                        }
                        finally
                        {
                            // The frame is removed in finally, so a frame whose dispatch throws is
                            // still consumed and cannot hold up the frames behind it.
                            buffer.RemoveRange(0, packetSize);
                            // The next length is the first value TrimLeadingZeros produces from
                            // the remaining bytes. An empty buffer resets it to -1 so the next
                            // call reads a fresh header.
                            packetSize = buffer.Count > 0
                                ? buffer.TrimLeadingZeros().First()
                                : -1;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Errors are logged and swallowed; unconsumed bytes stay in buffer for the
                    // next call.
                    logger.Error("Error while processing packet!", exception);
                }
            }

            /// <summary>
            /// Device addresses above 253 are rejected, so 254 and 255 cannot be given to a client
            /// on the bus.
            /// </summary>
            public override BaseClient CreateClient(byte address)
            {
                if (address > 253)
                {
                    throw new ArgumentException("Invalid address!");
                }
                return base.CreateClient(address);
            }
        }

        /// <summary>
        /// Driver for readers using the CRC-16 protocol with optional advanced frames. Start reads
        /// the version reply, which sets readerType and outputMode, then reads configuration blocks
        /// to choose readerMode. ISO host mode polls with inventory packets queued for Poll,
        /// notification mode receives buffer reports on a separate TCP client, and scan mode parses
        /// card strings cut at a configured terminator. Each detected number goes to
        /// OnCardNumberDetected, and when the reader has outputs, SetOutputs signals the result.
        /// </summary>
        public class CPR : CardNumberPollingDevice, IRelayDevice
        {
            /// <summary>
            /// UID byte order used by ConvertCardNumber, read from the transponder block in ISO
            /// host mode and from scan block 1 in scan mode; notification reports carry their own
            /// byte order instead.
            /// </summary>
            private ByteOrder byteOrderUID;
            /// <summary>
            /// Chosen from readerType when the version reply is processed. Until then it holds its
            /// default None, which makes ActivateRelay throw.
            /// </summary>
            private OutputMode outputMode;
            /// <summary>
            /// IsoHostMode (value 0) until the interface block is read on the first Start; a
            /// reconnect keeps the previous value.
            /// </summary>
            private ReaderMode readerMode;
            private byte readerType;
            private readonly byte address;
            /// <summary>
            /// Relay duration as given to the constructor; it is divided by 100 before sending, so
            /// 2500 becomes 25.
            /// </summary>
            private readonly uint relaisTime;
            private readonly TimeSpan transponderValidTime;
            private readonly bool useAdvancedProtocolFrame;
            /// <summary>
            /// Server-side client for the notification channel. It is replaced on each
            /// StartNotificationMode and detached in Close.
            /// </summary>
            private TcpClient notificationClient;
            /// <summary>
            /// When set, scan frames start with two prefix bytes that ProcessAsynchronousScanMode
            /// skips.
            /// </summary>
            private bool hasScanModePrefix;

            /// <summary>
            /// Preset and reflected polynomial of the CRC-16 computed by CalculateChecksum.
            /// </summary>
            private const ushort CRC_PRESET = 0xFFFF;
            private const ushort CRC_POLYNOM = 0x8408;

            private const byte COMMAND_GET_VERSION = 101;
            private const byte COMMAND_SET_OUTPUTS1 = 113;
            private const byte COMMAND_SET_OUTPUTS2 = 114;
            private const byte COMMAND_READ_CONFIGURATION = 128;
            private const byte COMMAND_WRITE_CONFIGURATION = 129;
            /// <summary>
            /// Wrapper command whose first payload byte selects a sub-command. Replies echo only
            /// this code, so the handler reads the sub-command back from the request's Data[0].
            /// </summary>
            private const byte COMMAND_ISO_STANDARD = 176;

            /// <summary>
            /// Sub-command that CreateInventory places inside COMMAND_ISO_STANDARD.
            /// </summary>
            private const byte COMMAND_INVENTORY = 1;

            /// <summary>
            /// Command code of the only notification frame ProcessNotification acts on.
            /// </summary>
            private const byte NOTIFICATION_READ_BUFFER = 34;

            #region State-Constants

            /// <summary>
            /// Status byte values of a reply. Only STATE_OK, STATE_NO_TRANSPONDER and
            /// STATE_RF_COMMUNICATION_ERROR get their own handling; any other state in a handled
            /// reply raises an exception.
            /// </summary>
            private const byte STATE_OK = 0;
            private const byte STATE_NO_TRANSPONDER = 1;
            private const byte STATE_DATA_ERROR = 2;
            private const byte STATE_WRITE_ERROR = 3;
            private const byte STATE_ADDRESS_ERROR = 4;
            private const byte STATE_WRONG_TRANSPONDER_TYPE = 5;
            private const byte STATE_AUTH_ERROR = 8;
            private const byte STATE_GENERAL_ERROR = 14;
            private const byte STATE_EEPROM_ERROR = 16;
            private const byte STATE_PARAMETER_RANGE_ERROR = 17;
            private const byte STATE_UNKNOWN_COMMAND = 128;
            private const byte STATE_TELEGRAM_LENGTH_ERROR = 129;
            private const byte STATE_COMMAND_NOT_AVAILABLE = 130;
            private const byte STATE_RF_COMMUNICATION_ERROR = 131;

            #endregion

            #region Hardware-Constants

            /// <summary>
            /// Type byte of an inventory record. ProcessInventoryResponse decodes only
            /// TRANSPONDER_TYPE_ISO_15693 and TRANSPONDER_TYPE_ISO_14443A and throws for the
            /// others.
            /// </summary>
            private const byte TRANSPONDER_TYPE_NXP_CODE_1 = 0;
            private const byte TRANSPONDER_TYPE_ISO_15693 = 3;
            private const byte TRANSPONDER_TYPE_ISO_14443A = 4;
            private const byte TRANSPONDER_TYPE_ISO_14443B = 5;
            private const byte TRANSPONDER_TYPE_NXP_CODE_EPC = 6;
            private const byte TRANSPONDER_TYPE_INNOVISION_JEWEL = 8;
            private const byte TRANSPONDER_TYPE_SR176 = 10;
            private const byte TRANSPONDER_TYPE_SRI = 11;

            #endregion

            #region Output-Constants

            /// <summary>
            /// Two-bit states that CreateOutput1 packs for the first output command.
            /// </summary>
            private const byte OUTPUT1_UNCHANGED = 0;
            private const byte OUTPUT1_ON = 1;
            private const byte OUTPUT1_OFF = 2;
            private const byte OUTPUT1_FLASH = 3;

            /// <summary>
            /// Flash frequency codes; they reuse the numbers 0 to 3, with the faster rate at the
            /// lower number.
            /// </summary>
            private const byte OUTPUT1_FLASH_0_625HZ = 3;
            private const byte OUTPUT1_FLASH_1_25HZ = 2;
            private const byte OUTPUT1_FLASH_2_5HZ = 1;
            private const byte OUTPUT1_FLASH_5HZ = 0;

            /// <summary>
            /// Per-record states for the second output command; CreateOutput2 keeps only their low
            /// two bits.
            /// </summary>
            private const byte OUTPUT2_OFF = 0;
            private const byte OUTPUT2_ON = 1;
            private const byte OUTPUT2_FLASH_SLOW = 2;
            private const byte OUTPUT2_FLASH_FAST = 3;

            /// <summary>
            /// Output type codes placed in the upper bits of the first byte of a CreateOutput2
            /// record.
            /// </summary>
            private const byte OUTPUT2_TYPE_LED = 1;
            private const byte OUTPUT2_TYPE_BUZZER = 2;
            private const byte OUTPUT2_TYPE_RELAIS = 4;

            /// <summary>
            /// Output numbers that select an LED colour in a CreateOutput2 record.
            /// </summary>
            private const byte OUTPUT2_NUMBER_GREEN = 1;
            private const byte OUTPUT2_NUMBER_BLUE = 2;
            private const byte OUTPUT2_NUMBER_RED = 3;

            #endregion

            /// <summary>
            /// Requests written and not yet answered. A reply is matched by command code alone and
            /// the first match wins, so two pending requests with the same command are answered in
            /// the order they were sent.
            /// </summary>
            private readonly List<Request> listRequests = new List<Request>();
            /// <summary>
            /// Card numbers reported recently in ISO host mode over non-USB links. Each entry is
            /// removed after transponderValidTime, which keeps a card lying on the reader from
            /// being reported on every inventory.
            /// </summary>
            private readonly HashSet<string> lastTransponders = new HashSet<string>();

            /// <summary>
            /// Head-of-buffer frame length for ProcessResponse, or -1 when the header must be read
            /// again.
            /// </summary>
            private int packetSize = -1;

            /// <summary>
            /// Guards the check-then-enqueue in SchedulePacket, the dequeue-and-send in Poll and
            /// the clear in Close so that none of them interleave.
            /// </summary>
            private readonly object lockPackets = new object();
            private readonly ConcurrentQueue<Request> queuePackets = new ConcurrentQueue<Request>();

            /// <summary>
            /// Frame length and byte buffer for the notification channel. They are kept apart from
            /// the inherited buffer because these bytes arrive over a separate connection.
            /// </summary>
            private int notificationSize = -1;
            private readonly List<byte> notificationBuffer = new List<byte>();

            /// <summary>
            /// Terminator of scan-mode strings: carriage return plus line feed until Start reads
            /// the suffix from scan block 2.
            /// </summary>
            private string scanModeFrameEnd = "\r\n";

            /// <summary>
            /// ASCII is used both to find the terminator in the byte buffer and to encode a
            /// user-defined suffix or separator character.
            /// </summary>
            private static readonly Encoding encoding = Encoding.ASCII;

            /// <summary>
            /// Same as the full constructor, with standard frames (useAdvancedProtocolFrame false).
            /// </summary>
            public CPR(
                IDeviceManagerService deviceManagerService,
                ISettingsService settingsService,
                EventBroker eventBroker,
                BaseClient client,
                long id,
                string name,
                int requestTimeout,
                byte address,
                uint relaisTime,
                uint transponderValidTime,
                bool leadingZeros
            ) : this(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, address, relaisTime, transponderValidTime, false, leadingZeros)
            {
            }

            /// <summary>
            /// The remaining arguments go to the base class unchanged, together with 250 and false;
            /// transponderValidTime is taken as milliseconds.
            /// </summary>
            public CPR(
                IDeviceManagerService deviceManagerService,
                ISettingsService settingsService,
                EventBroker eventBroker,
                BaseClient client,
                long id,
                string name,
                int requestTimeout,
                byte address,
                uint relaisTime,
                uint transponderValidTime,
                bool useAdvancedProtocolFrame,
                bool leadingZeros
            ) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, 250, false, leadingZeros)
            {
                this.address = address;
                this.relaisTime = relaisTime;
                this.transponderValidTime = TimeSpan.FromMilliseconds(transponderValidTime);
                this.useAdvancedProtocolFrame = useAdvancedProtocolFrame;
            }

            #region IRelayDevice implementation

            /// <summary>
            /// Pulses the relay for relaisTime / 100 (3000 gives 30). With the first output
            /// command, all LED and buzzer fields stay unchanged; with the second, a single relay
            /// record is sent. Readers whose outputMode is None throw.
            /// </summary>
            public void ActivateRelay(ActivateRelayCommand command)
            {
                var relaisTime = (ushort)(this.relaisTime / 100);
                if (outputMode == OutputMode.Output1)
                {
                    SchedulePacket(CreateSetOutputs1(OUTPUT1_UNCHANGED, OUTPUT1_UNCHANGED, 0, relaisTime));
                    return;
                }
                if (outputMode == OutputMode.Output2)
                {
                    SchedulePacket(CreateSetOutputs2(CreateOutput2(OUTPUT2_TYPE_RELAIS, OUTPUT2_ON, relaisTime)));
                    return;
                }
                throw new InvalidOperationException("Device has no outputs!");
            }

            public void ReadRelayInfo(ReadRelayInfoCommand command)
            {
                throw new NotSupportedException();
            }

            #endregion

            /// <summary>
            /// Order matters here. base.Start runs first, the version reply must be handled before
            /// outputMode is tested, and readerMode must be read before the mode-specific branch.
            /// On reconnect only the USB change and the mode branch run again, reusing readerMode
            /// and outputMode from the first start.
            /// </summary>
            protected override void Start(bool reconnect)
            {
                base.Start(reconnect);

                // Over USB, the reader's ReadOnlyNewTransponder bit is set; on these links
                // ProcessInventoryResponse does not fill lastTransponders.
                if (client is BaseUsbClient)
                {
                    this.ReadConfiguration<ConfigurationAnticollision>().With(config =>
                    {
                        config.ReadOnlyNewTransponder = true;
                        WriteConfiguration(config);
                    });
                }

                if (!reconnect)
                {
                    // Blocks until the version reply is processed. ProcessResponse runs the
                    // handler before setting the handle, so outputMode and readerType are already
                    // set when this wait returns.
                    Send(CreateGetVersion()).WaitForResult(client.ReadTimeout);

                    this.ReadConfiguration<ConfigurationInterface>().With(config =>
                    {
                        readerMode = config.ReaderMode;
                        // Scan mode is switched to asynchronous, the form
                        // ProcessAsynchronousScanMode parses; the ScanMode setter clears bit 1 for
                        // that value.
                        if (config.ReaderMode == ReaderMode.ScanMode)
                        {
                            config.ScanMode = ScanMode.Asynchronous;
                            WriteConfiguration(config);
                        }
                    });

                    // Readers with the second output command get an all-zero tag-detected state,
                    // written back to EEPROM (CreateState with all arguments 0 gives 0).
                    if (outputMode == OutputMode.Output2)
                    {
                        this.ReadConfiguration<ConfigurationInputOutput2>().With(config =>
                        {
                            config.TagDetectedState = ConfigurationInputOutput2.CreateState(0, 0, 0, 0, 0);
                            WriteConfiguration(config);
                        });
                    }
                }

                if (readerMode == ReaderMode.IsoHostMode)
                {
                    this.ReadConfiguration<ConfigurationTransponder>().With(config =>
                    {
                        byteOrderUID = config.ByteOrderUID;
                    });

                    // Starts the poll loop and queues one inventory. After that, each inventory
                    // reply, each output reply and each handling error queues the next inventory,
                    // which keeps the chain going.
                    StartPolling().ContinueWith(t => ShutdownPolling(t));
                    SchedulePacket(CreateInventory());
                }
                else if (readerMode == ReaderMode.NotificationMode)
                {
                    // Notification reports are reduced to the UID, which
                    // ProcessReadBufferNotification requires. The reader's repeat filter gets
                    // transponderValidTime; 1500 ms is stored as 15 units of 100 ms.
                    this.ReadConfiguration<ConfigurationReadMode1>().With(config =>
                    {
                        config.ShouldReadUID = true;
                        config.ShouldReadDataBlock = false;
                        config.ShouldReadMacAddress = false;
                        WriteConfiguration(config);
                    });
                    this.ReadConfiguration<ConfigurationReadModeFilter>().With(config =>
                    {
                        config.ValidTime = transponderValidTime;
                        WriteConfiguration(config);
                    });

                    // Throws unless the connection is a TcpClient.
                    StartNotificationMode();
                }
                else if (readerMode == ReaderMode.ScanMode)
                {
                    // Scan frames are limited to the raw UID. The byte order, prefix flag and
                    // suffix are copied into fields used by ProcessAsynchronousScanMode and
                    // ConvertCardNumber.
                    this.ReadConfiguration<ConfigurationScanMode1>().With(config =>
                    {
                        config.ShouldReadUID = true;
                        config.ShouldReadDataBlock = false;
                        config.ShouldReadMifareApplicationId = false;
                        byteOrderUID = config.ByteOrderUID;
                        hasScanModePrefix = config.UsePrefix;
                        WriteConfiguration(config);
                    });
                    this.ReadConfiguration<ConfigurationScanMode2>().With(config =>
                    {
                        config.DataFormat = DataFormat.Raw;
                        // The suffix read here becomes the terminator that
                        // ProcessAsynchronousScanMode searches for.
                        scanModeFrameEnd = config.Suffix;
                        WriteConfiguration(config);
                    });
                }
            }

            /// <summary>
            /// Pending packets are dropped first, so Poll cannot send stale commands during
            /// teardown. Handlers are detached before Disconnect, so events raised while the
            /// notification client shuts down do not reach this device.
            /// </summary>
            protected override void Close(bool reconnect)
            {
                lock (lockPackets)
                {
                    queuePackets.Clear();
                }

                if (notificationClient != null)
                {
                    notificationClient.DataReceived -= NotificationMode_DataReceived;
                    notificationClient.ConnectionLost -= NotificationMode_ConnectionLost;
                    notificationClient.Disconnect();
                }

                base.Close(reconnect);
            }

            protected override void Process()
            {
                // In scan mode, bytes are read as protocol frames while requests are pending, as
                // during Start's configuration exchange, and as terminated card strings otherwise.
                if (readerMode == ReaderMode.ScanMode)
                {
                    if (listRequests.Count > 0)
                    {
                        ProcessResponse();
                    }
                    else
                    {
                        ProcessAsynchronousScanMode();
                    }
                }
                else
                {
                    ProcessResponse();
                }
            }

            /// <summary>
            /// Cuts protocol frames from the inherited buffer, verifies each CRC and hands valid
            /// replies to a background task that matches them to pending requests. Errors in
            /// framing or handling are logged, and in ISO host mode a new inventory is queued so
            /// polling does not stop.
            /// </summary>
            private void ProcessResponse()
            {
                try
                {
                    var isAdvancedFrame = buffer[0] == ADVANCED_PROTOCOL_FRAME_START;
                    if (packetSize == -1)
                    {
                        packetSize = isAdvancedFrame
                            ? BigEndianConverter.ToUInt16(buffer, 1)
                            : buffer[0];
                    }
                    while (buffer.Count >= packetSize && packetSize > 0)
                    {
                        // Unlike Bus.Process, the frame is removed before it is parsed, so the
                        // finally block only has to compute the next length.
                        var data = buffer.Take(packetSize).ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + data.ToHexString(string.Empty, " "));
                        }
                        buffer.RemoveRange(0, packetSize);

                        try
                        {
                            var address = data[isAdvancedFrame ? 3 : 1];
                            var command = data[isAdvancedFrame ? 4 : 2];
                            var state = data[isAdvancedFrame ? 5 : 3];
                            // The CRC covers every byte except the last two, which hold the
                            // expected value. For a 7-byte standard frame it covers bytes 0-4 and
                            // is compared with bytes 5-6.
                            var crc = CalculateChecksum(data, packetSize - 2);
                            var expected = BigEndianConverter.ToUInt16(data, packetSize - 2);
                            if (crc == expected)
                            {
                                // Header and CRC take 6 bytes in a standard frame (length,
                                // address, command, state, two CRC bytes) and 8 in an advanced
                                // one, which adds the marker and a second length byte. For
                                // example, a 13-byte standard version reply yields 7 content bytes
                                // copied from index 4.
                                var contentLength = packetSize - (isAdvancedFrame ? 8 : 6);
                                byte[] content = null;
                                if (contentLength > 0)
                                {
                                    content = new byte[contentLength];
                                    Array.Copy(data, isAdvancedFrame ? 6 : 4, content, 0, contentLength);
                                }

                                // Handling runs on a separate task, so this loop keeps draining
                                // frames while handlers run.
                                TaskUtils.ProcessAsync(() =>
                                {
                                    try
                                    {
                                        // First throws when no pending request has this command
                                        // code. The catch below then logs the error and, in ISO
                                        // host mode, queues a new inventory.
                                        var request = listRequests.First(p => p.Command == command);
                                        listRequests.Remove(request);
                                        // The handler runs before the handle is set, so any state
                                        // it changes is visible to a caller resuming from
                                        // WaitForResult.
                                        ProcessResponse(request, state, content);
                                        request.Handle.Set(new Response(command, state, content));
                                    }
                                    catch (Exception exception)
                                    {
                                        HandleException("Error while processing response!", exception);
                                        if (readerMode == ReaderMode.IsoHostMode)
                                        {
                                            SchedulePacket(CreateInventory());
                                        }
                                    }
                                });
                            }
                            else
                            {
                                // The raw frame is logged at warning level only when verbose
                                // logging has not already printed it.
                                if (!logger.IsVerboseEnabled())
                                {
                                    logger.Warn("<< " + data.ToHexString(string.Empty, " "));
                                }
                                throw new Exception("Checksum verification failed!");
                            }
                        }
                        finally
                        {
                            packetSize = buffer.Count > 0
                                ? buffer.TrimLeadingZeros().First()
                                : -1;
                        }
                    }
                }
                catch (Exception exception)
                {
                    HandleException("Error while processing response!", exception);
                    if (readerMode == ReaderMode.IsoHostMode)
                    {
                        SchedulePacket(CreateInventory());
                    }
                }
            }

            /// <summary>
            /// Dispatches on the command of the matched request. Configuration read and write
            /// replies have no case here; their content reaches the waiting caller only through the
            /// handle.
            /// </summary>
            private void ProcessResponse(Request request, byte state, byte[] content)
            {
                switch (request.Command)
                {
                    case COMMAND_GET_VERSION:
                        ProcessGetVersionResponse(state, content);
                        break;
                    case COMMAND_SET_OUTPUTS1:
                    case COMMAND_SET_OUTPUTS2:
                        ProcessSetOutputsResponse();
                        break;
                    case COMMAND_ISO_STANDARD:
                        // The reply echoes only COMMAND_ISO_STANDARD, so the sub-command is taken
                        // from the first payload byte of the request.
                        ProcessIsoResponse(request.Data[0], state, content);
                        break;
                }
            }

            /// <summary>
            /// Reads the version reply: bytes 0-2 are the software version, byte 3 the hardware
            /// type, byte 4 the reader type and bytes 5-6 the supported transponder flags. The
            /// reader type names the device and chooses outputMode. Any state other than STATE_OK
            /// throws.
            /// </summary>
            private void ProcessGetVersionResponse(byte state, byte[] content)
            {
                switch (state)
                {
                    case STATE_OK:
                        var softwareVersion = new byte[3];
                        Array.Copy(content, softwareVersion, 3);

                        var hardwareType = content[3];
                        readerType = content[4];
                        var transponders = new byte[2];
                        Array.Copy(content, 5, transponders, 0, 2);

                        var deviceType = GetReaderName(readerType);
                        try
                        {
                            // The three bytes become major, minor and build, so 03 02 01 gives
                            // version 3.2.1. A failure here is only logged as a warning.
                            var version = new Version(softwareVersion[0], softwareVersion[1], softwareVersion[2]);
                            UpdateDeviceInformation(string.Format("FEIG {0} (Firmware {1})", deviceType, version));
                        }
                        catch (Exception exception)
                        {
                            HandleException(Level.Warn, "Error updating device information!", exception);
                        }

                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("Software Revision: " + softwareVersion.ToHexString(string.Empty, "-"));
                            logger.Verbose("Hardware Type: " + hardwareType.ToHexString("0x"));
                            logger.VerboseFormat("Reader Firmware: {0} ({1})", readerType, deviceType);
                            logger.Verbose("Supported Transponders: " + transponders.ToHexString("0x", " "));
                        }

                        // Listed reader types get no outputs or the second output command. Every
                        // other type, unknown ones included, falls back to the first output
                        // command.
                        switch (readerType)
                        {
                            case 82: //ID CPR.40.xx-Ux
                            case 87: //ID CPR.52.xx
                            case 88: //ID CPR.04-USB
                            case 89: //ID CPR.46.xx
                            case 111: //ID CPR.47.xx
                                outputMode = OutputMode.None;
                                break;
                            case 83: //ID CPR.40.xx-Cx/Ax
                            case 84: //ID CPR.50.xx
                            case 85: //ID CPR.44.xx
                            case 86: //ID CPR.30.xx
                            case 100: //ID MAX.50.xx
                            case 114: //ID CPR.74.xx
                                outputMode = OutputMode.Output2;
                                break;
                            default:
                                outputMode = OutputMode.Output1;
                                break;
                        }
                        break;
                    default:
                        throw new Exception("Unhandled state: " + state.ToHexString("0x"));
                }
            }

            /// <summary>
            /// Output replies resume polling in ISO host mode, because ProcessInventoryResponse
            /// returns without queuing an inventory when it sends outputs.
            /// </summary>
            private void ProcessSetOutputsResponse()
            {
                if (readerMode == ReaderMode.IsoHostMode)
                {
                    SchedulePacket(CreateInventory());
                }
            }

            /// <summary>
            /// Runs from the polling loop. Under lockPackets it hands a queued packet, if there is
            /// one, to Send, which writes it without waiting for the reply.
            /// </summary>
            protected override void Poll(CancellationToken cancellationToken)
            {
                lock (lockPackets)
                {
                    queuePackets.TryDequeue(packet => Send(packet));
                }
            }

            /// <summary>
            /// Only the inventory sub-command has a handler; replies to other sub-commands are
            /// dropped.
            /// </summary>
            private void ProcessIsoResponse(byte command, byte state, byte[] content)
            {
                switch (command)
                {
                    case COMMAND_INVENTORY:
                        ProcessInventoryResponse(state, content);
                        break;
                }
            }

            /// <summary>
            /// Extracts the card number from an inventory record. content[1] is the transponder
            /// type, and the UID is taken from the end of the record.
            /// </summary>
            private void ProcessInventoryResponse(byte state, byte[] content)
            {
                switch (state)
                {
                    case STATE_OK:
                        byte[] number;
                        // ISO 15693 UIDs are the last 8 bytes.
                        var type = content[1];
                        if (type == TRANSPONDER_TYPE_ISO_15693)
                        {
                            number = new byte[8];
                            Array.Copy(content, content.Length - number.Length, number, 0, number.Length);
                        }
                        else if (type == TRANSPONDER_TYPE_ISO_14443A)
                        {
                            // For ISO 14443A, bit 2 of content[2] selects a 10-byte UID; otherwise
                            // 7 bytes are taken. A 7-byte UID starting with three zero bytes is
                            // cut to its last 4, so 00 00 00 A1 B2 C3 D4 becomes A1 B2 C3 D4.
                            number = new byte[content[2].IsBitSet(2) ? 10 : 7];
                            Array.Copy(content, content.Length - number.Length, number, 0, number.Length);
                            if (number.Length == 7 && number.StartsWith(new byte[3]))
                            {
                                number = number.GetRange(number.Length - 4, 4);
                            }
                        }
                        else
                        {
                            throw new Exception("Unknown transponder type " + type.ToHexString("0x"));
                        }

                        var currentNumber = ConvertCardNumber(number, byteOrderUID);
                        // A number already in lastTransponders skips detection and goes straight
                        // to the next inventory. Otherwise, on non-USB links, the number is
                        // remembered and removed again after transponderValidTime. With 2000 ms, a
                        // card that stays on the reader is reported at most once every 2 seconds.
                        if (!lastTransponders.Contains(currentNumber))
                        {
                            if (!(client is BaseUsbClient))
                            {
                                lastTransponders.Add(currentNumber);
                                Task.Delay(transponderValidTime).ContinueWith(task => lastTransponders.Remove(currentNumber));
                            }

                            var isAuthorized = OnCardNumberDetected(currentNumber);
                            if (outputMode != OutputMode.None)
                            {
                                // When outputs are driven, no inventory is queued here; the output
                                // reply queues it through ProcessSetOutputsResponse.
                                SetOutputs(isAuthorized);
                                return;
                            }
                        }
                        // Repeated cards and readers without outputs poll again at once.
                        SchedulePacket(CreateInventory());
                        break;
                    case STATE_NO_TRANSPONDER:
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("No transponder found!");
                        }
                        SchedulePacket(CreateInventory());
                        break;
                    case STATE_RF_COMMUNICATION_ERROR:
                        logger.Warn("RF communication error!");
                        SchedulePacket(CreateInventory());
                        break;
                    // Unknown states throw; the caller's catch logs the error and queues a new
                    // inventory.
                    default:
                        throw new Exception("Unhandled state: " + state.ToHexString("0x"));
                }
            }

            private void NotificationMode_ConnectionLost(object sender, EventArgs e)
            {
                OnConnectionLost();
            }

            /// <summary>
            /// Bytes from the notification connection are appended and parsed at once; any
            /// incomplete frame stays buffered for the next event.
            /// </summary>
            private void NotificationMode_DataReceived(object sender, DataReceivedEventArgs e)
            {
                notificationBuffer.AddRange(e.Data);
                ProcessNotification();
            }

            /// <summary>
            /// Applies the same framing and CRC check as ProcessResponse to the notification
            /// buffer. Frames are handled inline and not matched to requests, and only
            /// NOTIFICATION_READ_BUFFER frames are acted on.
            /// </summary>
            private void ProcessNotification()
            {
                try
                {
                    var isAdvancedFrame = notificationBuffer[0] == ADVANCED_PROTOCOL_FRAME_START;
                    if (notificationSize == -1)
                    {
                        notificationSize = isAdvancedFrame
                            ? BigEndianConverter.ToUInt16(notificationBuffer, 1)
                            : notificationBuffer[0];
                    }
                    while (notificationBuffer.Count >= notificationSize && notificationSize > 0)
                    {
                        var data = notificationBuffer.Take(notificationSize).ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + data.ToHexString(string.Empty, " "));
                        }

                        try
                        {
                            var address = data[isAdvancedFrame ? 3 : 1];
                            var command = data[isAdvancedFrame ? 4 : 2];
                            var state = data[isAdvancedFrame ? 5 : 3];
                            var crc = CalculateChecksum(data, notificationSize - 2);
                            var expected = BigEndianConverter.ToUInt16(data, notificationSize - 2);
                            if (crc == expected)
                            {
                                var contentLength = notificationSize - (isAdvancedFrame ? 8 : 6);
                                byte[] content = null;
                                if (contentLength > 0)
                                {
                                    content = new byte[contentLength];
                                    Array.Copy(data, isAdvancedFrame ? 6 : 4, content, 0, contentLength);
                                }

                                switch (command)
                                {
                                    case NOTIFICATION_READ_BUFFER:
                                        ProcessReadBufferNotification(state, content);
                                        break;
                                }
                            }
                            else
                            {
                                if (!logger.IsVerboseEnabled())
                                {
                                    logger.Warn("<< " + data.ToHexString(string.Empty, " "));
                                }
                                throw new Exception("Checksum verification failed!");
                            }
                        }
                        finally
                        {
                            // The frame is removed even when the CRC check fails; the next length
                            // is taken from the first remaining byte.
                            notificationBuffer.RemoveRange(0, notificationSize);
                            notificationSize = notificationBuffer.Count > 0
                                ? notificationBuffer[0]
                                : -1;
                        }
                    }
                }
                catch (Exception exception)
                {
                    HandleException("Error while processing notification!", exception);
                }
            }

            /// <summary>
            /// Reads the first UID from a buffer report. In content[0], bit 0 says a UID is
            /// present, bit 3 gives its byte order and bit 7 adds one extension byte before the
            /// two-byte data-set count. The record then holds a two-byte length, transponder type,
            /// UID type, UID length and the UID itself.
            /// </summary>
            private void ProcessReadBufferNotification(byte state, byte[] content)
            {
                switch (state)
                {
                    case STATE_OK:
                        var byteOrder = (ByteOrder)content[0].GetBit(3);
                        var hasExtension = content[0].IsBitSet(7);
                        var hasUID = content[0].IsBitSet(0);

                        // Example: content 01 00 01 00 0C 03 00 08 followed by 8 UID bytes has no
                        // extension, one data set and record length 12. It yields an 8-byte
                        // little-endian UID starting at index 8.
                        var index = hasExtension ? 2 : 1;
                        var dataSets = BigEndianConverter.ToUInt16(content, index);
                        index += 2;

                        // Only the first record is decoded; the data-set count and record length
                        // are read but not used to walk further records.
                        if (hasUID)
                        {
                            var recordLength = BigEndianConverter.ToUInt16(content, index);
                            index += 2;
                            var transponderType = content[index++];
                            var uidType = content[index++];
                            var uid = new byte[content[index++]];
                            Array.Copy(content, index, uid, 0, uid.Length);

                            var number = ConvertCardNumber(uid, byteOrder);
                            var isAuthorized = OnCardNumberDetected(number);
                            if (outputMode != OutputMode.None)
                            {
                                SetOutputs(isAuthorized);
                            }
                        }
                        else
                        {
                            // A report without a UID cannot yield a card number, so it is
                            // rejected.
                            throw new InvalidOperationException("UID is not transmitted by the device!");
                        }
                        break;
                    default:
                        throw new Exception("Unhandled state: " + state.ToHexString("0x"));
                }
            }

            /// <summary>
            /// Points the reader's notification channel at this host and opens the receiving side.
            /// The stored address is rewritten, together with port 10008, only when it differs from
            /// the local end point's address; otherwise the stored port is kept. Any previous
            /// notification client is disconnected before a new one is created on config.Port for
            /// the reader's remote address.
            /// </summary>
            private void StartNotificationMode()
            {
                if (client is TcpClient)
                {
                    var tcpClient = (TcpClient)client;
                    var localAddress = tcpClient.LocalEndPoint.Address;
                    var remoteAddress = tcpClient.RemoteEndPoint.Address;

                    this.ReadConfiguration<ConfigurationNotificationChannel>().With(config =>
                    {
                        if (!localAddress.Equals(config.Address))
                        {
                            config.Address = localAddress;
                            config.Port = 10008;
                            WriteConfiguration(config);
                        }

                        if (notificationClient != null)
                        {
                            notificationClient.Disconnect();
                            notificationClient = null;
                        }

                        notificationClient = TcpServer.GetInstance(config.Port).CreateClient(remoteAddress);
                        notificationClient.DataReceived += NotificationMode_DataReceived;
                        notificationClient.ConnectionLost += NotificationMode_ConnectionLost;
                        notificationClient.Connect();
                    });
                    return;
                }
                throw new InvalidOperationException(string.Format("Notifications not supported for '{0}'", client.GetType()));
            }

            /// <summary>
            /// Cuts terminated card strings from the buffer. For example, with the prefix on and a
            /// CRLF suffix, the frame p p U1..U8 CR LF gives index 10, frameLength 12, offset 2 and
            /// an 8-byte number. Each frame is removed before conversion, so a frame that fails to
            /// convert is dropped and the loop ends; later frames wait for the next call.
            /// </summary>
            private void ProcessAsynchronousScanMode()
            {
                try
                {
                    int index;
                    while ((index = buffer.IndexOf(scanModeFrameEnd, encoding)) != -1)
                    {
                        var offset = 0;
                        var length = index;
                        var frameLength = index + scanModeFrameEnd.Length;
                        if (hasScanModePrefix)
                        {
                            offset += 2;
                            length -= 2;
                        }

                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + buffer.GetRange(0, frameLength).ToHexString(string.Empty, " "));
                        }

                        var number = buffer.GetRange(offset, length).ToArray();
                        buffer.RemoveRange(0, frameLength);

                        // An 8-byte number with four leading zero bytes is cut to its last 4, and
                        // one with a single leading zero byte to its last 7. Other lengths are
                        // kept as they are.
                        if (number.Length == 8)
                        {
                            if (number.StartsWith(new byte[4]))
                            {
                                number = number.GetRange(number.Length - 4, 4);
                            }
                            else if (number.StartsWith(new byte[1]))
                            {
                                number = number.GetRange(number.Length - 7, 7);
                            }
                        }

                        var cardId = ConvertCardNumber(number, byteOrderUID);
                        var isAuthorized = OnCardNumberDetected(cardId);
                        if (outputMode != OutputMode.None)
                        {
                            SetOutputs(isAuthorized);
                        }
                    }
                }
                catch (Exception exception)
                {
                    HandleException("Error while processing asynchronous scan mode data!", exception);
                }
            }

            /// <summary>
            /// In ISO host mode, packets go through the queue that Poll drains. A packet is dropped
            /// if one with the same command code is already queued, so at most one packet per
            /// command code waits at a time. In other modes the packet is written at once. In both
            /// cases nothing waits for the reply.
            /// </summary>
            private void SchedulePacket(Request packet)
            {
                if (readerMode == ReaderMode.IsoHostMode)
                {
                    lock (lockPackets)
                    {
                        if (!queuePackets.Any(p => p.Command == packet.Command))
                        {
                            queuePackets.Enqueue(packet);
                        }
                    }
                }
                else
                {
                    Send(packet);
                }
            }

            /// <summary>
            /// Builds and writes one frame whose length byte counts everything including the CRC.
            /// That is 5 for length, address, command and two CRC bytes, plus 2 for the marker and
            /// wider length field of an advanced frame, plus the payload. A version request is
            /// therefore 5 bytes standard or 7 advanced.
            /// </summary>
            private ResultWaitHandle<Response> Send(Request command)
            {
                var length = 5;
                if (useAdvancedProtocolFrame)
                {
                    length += 2;
                }
                if (command.Data != null && command.Data.Length > 0)
                {
                    length += command.Data.Length;
                }

                var packet = new List<byte>(length);
                if (useAdvancedProtocolFrame)
                {
                    packet.Add(ADVANCED_PROTOCOL_FRAME_START);
                    packet.AddRange(BigEndianConverter.GetBytes((ushort)length));
                }
                else
                {
                    packet.Add((byte)length);
                }
                packet.Add(command.Address);
                packet.Add(command.Command);
                if (command.Data != null && command.Data.Length > 0)
                {
                    packet.AddRange(command.Data);
                }
                // The CRC is computed over all bytes written so far and appended last.
                var crc = CalculateChecksum(packet.ToArray(), packet.Count);
                packet.AddRange(BigEndianConverter.GetBytes(crc));

                var buffer = packet.ToArray();
                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose(">> " + buffer.ToHexString(string.Empty, " "));
                }
                try
                {
                    // The request is registered before the write so a fast reply finds it, and
                    // removed again if the write throws.
                    listRequests.Add(command);
                    client.Write(buffer);
                }
                catch
                {
                    listRequests.Remove(command);
                    throw;
                }
                return command.Handle;
            }

            /// <summary>
            /// Reflected CRC-16: each byte is XORed into the low end and shifted out bit by bit,
            /// and the polynomial is XORed in whenever a 1 bit leaves. It starts at CRC_PRESET and
            /// applies no final XOR.
            /// </summary>
            private static ushort CalculateChecksum(byte[] buffer, int length)
            {
                ushort crc = CRC_PRESET;
                for (var i = 0; i < length; i++)
                {
                    crc ^= buffer[i];
                    for (var j = 0; j < 8; j++)
                    {
                        if ((crc & 0x0001) != 0)
                        {
                            crc = (ushort)((crc >> 1) ^ CRC_POLYNOM);
                        }
                        else
                        {
                            crc >>= 1;
                        }
                    }
                }
                // BitConverter yields host byte order, low byte first on little-endian hosts.
                // Reading that back as big-endian swaps the bytes there, so framing and comparison
                // with BigEndianConverter put the low CRC byte first.
                return BigEndianConverter.ToUInt16(BitConverter.GetBytes(crc), 0);
            }

            /// <summary>
            /// Turns UID bytes into a decimal string in the given byte order, keeping leading zeros
            /// per the inherited setting. Any other order value throws.
            /// </summary>
            private string ConvertCardNumber(byte[] data, ByteOrder byteOrder)
            {
                switch (byteOrder)
                {
                    case ByteOrder.BigEndian:
                        return BigEndianConverter.ToDecimalString(data, leadingZeros);
                    case ByteOrder.LittleEndian:
                        return LittleEndianConverter.ToDecimalString(data, leadingZeros);
                    default:
                        throw new InvalidOperationException(string.Format("Byte order {0} not supported!", byteOrder.ToString()));
                }
            }

            /// <summary>
            /// The delegate sends a configuration read for one block address, blocks until the
            /// reply and returns its content. The ConfigurationBlock constructor calls it at once,
            /// so creating a block performs the read. Every subclass has a public constructor
            /// taking this delegate, which Activator.CreateInstance needs.
            /// </summary>
            private T ReadConfiguration<T>() where T : ConfigurationBlock
            {
                Func<byte, byte[]> readFunction = address => Send(CreateReadConfiguration(address)).WaitForResult(client.ReadTimeout).Content;
                return (T)Activator.CreateInstance(typeof(T), new object[] { readFunction });
            }

            /// <summary>
            /// Writes the block back and blocks until the reader answers; the reply state is not
            /// checked here.
            /// </summary>
            private void WriteConfiguration(ConfigurationBlock block)
            {
                Send(CreateWriteConfiguration(block)).WaitForResult(client.ReadTimeout);
            }

            /// <summary>
            /// Signals the decision on the reader. With the first output command, an accepted card
            /// gets output state 0x09 (beeper unchanged, red off, green on) and relay time
            /// relaisTime / 100. A denied card gets 0x16 (beeper and red on, green off) and no
            /// relay; both use output time 10. With the second command, acceptance sends green LED,
            /// buzzer time 2 and relay records; denial sends red LED and buzzer time 10.
            /// </summary>
            private void SetOutputs(bool isAuthorized)
            {
                if (outputMode == OutputMode.Output1)
                {
                    if (isAuthorized)
                    {
                        var relaisTime = (ushort)(this.relaisTime / 100);
                        SchedulePacket(CreateSetOutputs1(CreateOutput1(OUTPUT1_UNCHANGED, OUTPUT1_OFF, OUTPUT1_ON), CreateOutput1(0, 0, 0), 10, relaisTime));
                    }
                    else
                    {
                        SchedulePacket(CreateSetOutputs1(CreateOutput1(OUTPUT1_ON, OUTPUT1_ON, OUTPUT1_OFF), 0, 10, 0));
                    }
                }
                else if (outputMode == OutputMode.Output2)
                {
                    if (isAuthorized)
                    {
                        var relaisTime = (ushort)(this.relaisTime / 100);
                        SchedulePacket(CreateSetOutputs2(
                            CreateOutput2(OUTPUT2_TYPE_LED, OUTPUT2_NUMBER_GREEN, OUTPUT2_ON, 10),
                            CreateOutput2(OUTPUT2_TYPE_BUZZER, OUTPUT2_ON, 2),
                            CreateOutput2(OUTPUT2_TYPE_RELAIS, OUTPUT2_ON, relaisTime)));
                    }
                    else
                    {
                        SchedulePacket(CreateSetOutputs2(
                            CreateOutput2(OUTPUT2_TYPE_LED, OUTPUT2_NUMBER_RED, OUTPUT2_ON, 10),
                            CreateOutput2(OUTPUT2_TYPE_BUZZER, OUTPUT2_ON, 10)));
                    }
                }
                else
                {
                    throw new InvalidOperationException("Device has no outputs!");
                }
            }

            private Request CreateGetVersion()
            {
                return new Request(address, COMMAND_GET_VERSION);
            }

            /// <summary>
            /// The payload is the inventory sub-command, the mode byte and an optional timeout.
            /// With the defaults it is 01 00, giving a 7-byte standard frame.
            /// </summary>
            private Request CreateInventory(byte mode = 0, byte? timeout = null)
            {
                var data = new List<byte> { COMMAND_INVENTORY, mode };
                if (timeout.HasValue)
                {
                    data.Add(timeout.Value);
                }
                return new Request(address, COMMAND_ISO_STANDARD, data.ToArray());
            }

            /// <summary>
            /// The parameter is the configuration block address; the device address comes from the
            /// field.
            /// </summary>
            private Request CreateReadConfiguration(byte address)
            {
                return new Request(
                    this.address,
                    COMMAND_READ_CONFIGURATION,
                    new[] { address });
            }

            /// <summary>
            /// Packs three two-bit fields: beeper in bits 4-5, red in bits 2-3 and green in bits
            /// 0-1. Higher bits of each argument are masked off.
            /// </summary>
            private static ushort CreateOutput1(byte beeper, byte red, byte green)
            {
                return (ushort)(((beeper & 3) << 4) | ((red & 3) << 2) | (green & 3));
            }

            /// <summary>
            /// The payload is four big-endian ushorts, 8 bytes in the order output state, flash
            /// state, output time, relay time.
            /// </summary>
            private Request CreateSetOutputs1(ushort outputState, ushort flashState, ushort outputTime, ushort relayTime)
            {
                var data = new List<byte>();
                data.AddRange(BigEndianConverter.GetBytes(outputState));
                data.AddRange(BigEndianConverter.GetBytes(flashState));
                data.AddRange(BigEndianConverter.GetBytes(outputTime));
                data.AddRange(BigEndianConverter.GetBytes(relayTime));

                return new Request(address, COMMAND_SET_OUTPUTS1, data.ToArray());
            }

            /// <summary>
            /// Uses output number 1.
            /// </summary>
            private static byte[] CreateOutput2(byte outputType, byte outputState, ushort outputTime)
            {
                return CreateOutput2(outputType, 1, outputState, outputTime);
            }

            /// <summary>
            /// Builds a 4-byte record. The first byte holds the type in its upper bits and the
            /// output number in its lower bits; then comes the state masked to two bits and the
            /// time as a big-endian ushort.
            /// </summary>
            private static byte[] CreateOutput2(byte outputType, byte outputNumber, byte outputState, ushort outputTime)
            {
                var data = new List<byte>
                {
                    (byte)((outputType.GetBits(7) << 5) | outputNumber.GetBits(15)),
                    outputState.GetBits(3)
                };
                data.AddRange(BigEndianConverter.GetBytes(outputTime));
                return data.ToArray();
            }

            /// <summary>
            /// The payload is a zero mode byte, the record count and the records; three records
            /// give 2 + 12 = 14 bytes.
            /// </summary>
            private Request CreateSetOutputs2(params byte[][] outputs)
            {
                byte mode = 0;
                var data = new List<byte> { mode, (byte)outputs.Length };
                outputs.ForEach(output => data.AddRange(output));

                return new Request(address, COMMAND_SET_OUTPUTS2, data.ToArray());
            }

            /// <summary>
            /// The payload is the block address byte followed by the block data.
            /// </summary>
            private Request CreateWriteConfiguration(ConfigurationBlock block)
            {
                return new Request(address, COMMAND_WRITE_CONFIGURATION, block.ToPacketData());
            }

            /// <summary>
            /// Maps the reader type from the version reply to a display name; unlisted types give
            /// "Unknown", and types 91 and 92 share a name.
            /// </summary>
            private static string GetReaderName(byte type)
            {
                switch (type)
                {
                    case 30:
                        return "ID ISC.M01";
                    case 31:
                        return "ID ISC.M02";
                    case 40:
                        return "ID ISC.LR100";
                    case 41:
                        return "ID ISC.LR200";
                    case 42:
                        return "ID ISC.LR2000";
                    case 43:
                        return "ID ISC.LR2500-B";
                    case 44:
                        return "ID ISC.LR2500-A";
                    case 55:
                        return "ID ISC.MRU200";
                    case 56:
                        return "ID ISC.MRU200-U";
                    case 60:
                        return "ID ISC.PRH101-A (RS232 or Bluetooth)";
                    case 61:
                        return "ID ISC.PRH101-U (USB-Version)";
                    case 71:
                        return "ID ISC.PRH100-U (USB-Version)";
                    case 72:
                        return "ID ISC.PRH100";
                    case 73:
                        return "ID ISC.MR100-U (USB-Version)";
                    case 74:
                        return "ID ISC.MR100/PR100";
                    case 75:
                        return "ID ISC.MR200-A/E";
                    case 76:
                        return "ID ISC.MR101-A/PR101-A";
                    case 77:
                        return "ID ISC.MR102";
                    case 78:
                        return "ID ISC MR101-U/PR101-U";
                    case 80:
                        return "ID CPR.M02";
                    case 81:
                        return "ID CPR.02";
                    case 82:
                        return "ID CPR.40.xx-Ux";
                    case 83:
                        return "ID CPR.40.xx-Cx/Ax";
                    case 84:
                        return "ID CPR.50.xx";
                    case 85:
                        return "ID CPR.44.xx";
                    case 86:
                        return "ID CPR.30.xx";
                    case 87:
                        return "ID CPR.52.xx";
                    case 88:
                        return "ID CPR.04-USB (USB-Version; 596/#)";
                    case 89:
                        return "ID CPR.46.xx";
                    case 91:
                        return "ID ISC.LRU1000";
                    case 92:
                        return "ID ISC.LRU1000";
                    case 93:
                        return "ID ISC.LRU2000";
                    case 100:
                        return "ID MAX.50.xx";
                    case 111:
                        return "ID CPR.47.xx";
                    case 114:
                        return "ID CPR.74.xx";
                    default:
                        return "Unknown";
                }
            }

            /// <summary>
            /// Base of one configuration block. The constructor reads the block through the
            /// supplied delegate and keeps its bytes, the typed properties edit that local copy,
            /// and ToPacketData frames it for WriteConfiguration. Nothing reaches the reader until
            /// WriteConfiguration is called.
            /// </summary>
            private abstract class ConfigurationBlock
            {
                private readonly byte address;
                protected readonly byte[] data;

                protected ConfigurationBlock(ConfigurationLocation location, byte block, Func<byte, byte[]> readFunction)
                {
                    // Bit 7 holds the location and bits 0-5 the block number, so EEPROM block 1 is
                    // 0x81 and EEPROM block 49 is 0xB1.
                    address = (byte)((((byte)location & 1) << 7) | (block & 63));
                    data = readFunction(address);
                }

                public byte[] ToPacketData()
                {
                    var packet = new List<byte> { address };
                    packet.AddRange(data);
                    return packet.ToArray();
                }
            }

            /// <summary>
            /// Interface block (EEPROM block 1): byte 13 holds the mode bits and bytes 6-7 the
            /// transponder response time.
            /// </summary>
            private class ConfigurationInterface : ConfigurationBlock
            {
                public ConfigurationInterface(Func<byte, byte[]> readFunction) : base(ConfigurationLocation.EEPROM, 1, readFunction)
                {
                }

                /// <summary>
                /// Bits are tested in the order 0, 5, 6, so scan mode wins when several are set; no
                /// bit set means ISO host mode. The setter sets the bit of the given mode and
                /// clears the other two.
                /// </summary>
                public ReaderMode ReaderMode
                {
                    get
                    {
                        if (data[13].IsBitSet(0))
                        {
                            return ReaderMode.ScanMode;
                        }
                        if (data[13].IsBitSet(5))
                        {
                            return ReaderMode.AccessMode;
                        }
                        if (data[13].IsBitSet(6))
                        {
                            return ReaderMode.NotificationMode;
                        }
                        return ReaderMode.IsoHostMode;
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[13], 0, value == ReaderMode.ScanMode);
                        BitExtensions.SetBit(ref data[13], 5, value == ReaderMode.AccessMode);
                        BitExtensions.SetBit(ref data[13], 6, value == ReaderMode.NotificationMode);
                    }
                }

                /// <summary>
                /// Bit 1 of byte 13, clear for asynchronous. Both accessors throw unless the block
                /// is in scan mode, so ReaderMode has to be checked first, as Start does.
                /// </summary>
                public ScanMode ScanMode
                {
                    get
                    {
                        if (this.ReaderMode == ReaderMode.ScanMode)
                        {
                            return (ScanMode)data[13].GetBit(1);
                        }
                        throw new InvalidOperationException("Only allowed for scan-mode");
                    }
                    set
                    {
                        if (this.ReaderMode == ReaderMode.ScanMode)
                        {
                            BitExtensions.SetBit(ref data[13], 1, value != ScanMode.Asynchronous);
                            return;
                        }
                        throw new InvalidOperationException("Only allowed for scan-mode");
                    }
                }

                public ushort TransponderResponseTime
                {
                    get
                    {
                        return BigEndianConverter.ToUInt16(data, 6);
                    }
                    set
                    {
                        Array.Copy(BigEndianConverter.GetBytes(value), 0, data, 6, 2);
                    }
                }
            }

            /// <summary>
            /// Input/output block (EEPROM block 2) with three state words at offsets 2, 7 and 10.
            /// </summary>
            private class ConfigurationInputOutput2 : ConfigurationBlock
            {
                public ConfigurationInputOutput2(Func<byte, byte[]> readFunction) : base(ConfigurationLocation.EEPROM, 2, readFunction)
                {
                }

                public ushort OnlineState
                {
                    get
                    {
                        return BigEndianConverter.ToUInt16(data, 2);
                    }
                    set
                    {
                        Array.Copy(BigEndianConverter.GetBytes(value), 0, data, 2, 2);
                    }
                }

                public ushort OfflineState
                {
                    get
                    {
                        return BigEndianConverter.ToUInt16(data, 7);
                    }
                    set
                    {
                        Array.Copy(BigEndianConverter.GetBytes(value), 0, data, 7, 2);
                    }
                }

                public ushort TagDetectedState
                {
                    get
                    {
                        return BigEndianConverter.ToUInt16(data, 10);
                    }
                    set
                    {
                        Array.Copy(BigEndianConverter.GetBytes(value), 0, data, 10, 2);
                    }
                }

                /// <summary>
                /// Packs two-bit fields: relay in bits 8-9, beeper 6-7, red 4-5, blue 2-3 and green
                /// 0-1. Relay 1 with all others 0 gives 0x0100.
                /// </summary>
                public static ushort CreateState(byte beeper, byte blue, byte red, byte green, byte relay)
                {
                    return (ushort)(((relay & 3) << 8) | ((beeper & 3) << 6) | ((red & 3) << 4) | ((blue & 3) << 2) | (green & 3));
                }
            }

            /// <summary>
            /// Transponder block (EEPROM block 3). Byte 13 bit 7 set means big-endian UIDs; clear
            /// means little-endian.
            /// </summary>
            private class ConfigurationTransponder : ConfigurationBlock
            {
                public ConfigurationTransponder(Func<byte, byte[]> readFunction) : base(ConfigurationLocation.EEPROM, 3, readFunction)
                {
                }

                public ByteOrder ByteOrderUID
                {
                    get
                    {
                        return IsByteOrderSwapped ? ByteOrder.BigEndian : ByteOrder.LittleEndian;
                    }
                    set
                    {
                        IsByteOrderSwapped = value == ByteOrder.BigEndian;
                    }
                }

                public bool IncludeOptionalInformation
                {
                    get
                    {
                        return data[13].IsBitSet(4);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[13], 4, value);
                    }
                }

                public bool IsByteOrderSwapped
                {
                    get
                    {
                        return data[13].IsBitSet(7);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[13], 7, value);
                    }
                }
            }

            /// <summary>
            /// Anticollision block (EEPROM block 5), with flags in byte 11: bit 2 for anticollision
            /// and bit 0 for reading only new transponders.
            /// </summary>
            private class ConfigurationAnticollision : ConfigurationBlock
            {
                public ConfigurationAnticollision(Func<byte, byte[]> readFunction) : base(ConfigurationLocation.EEPROM, 5, readFunction)
                {
                }

                public bool IsAnticollisionEnabled
                {
                    get
                    {
                        return data[11].IsBitSet(2);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[11], 2, value);
                    }
                }

                public bool ReadOnlyNewTransponder
                {
                    get
                    {
                        return data[11].IsBitSet(0);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[11], 0, value);
                    }
                }
            }

            /// <summary>
            /// Scan block 1 (EEPROM block 6). Byte 3 bits: 0 UID, 1 data block, 2 BCD, 4 UID order,
            /// 5 application id, 6 prefix, 7 data-block order. Byte 4 bit 0 is independent
            /// transmission, bytes 6-7 the scan lock time, bytes 11-13 the data block address,
            /// length and offset.
            /// </summary>
            private class ConfigurationScanMode1 : ConfigurationBlock
            {
                public ConfigurationScanMode1(Func<byte, byte[]> readFunction) : base(ConfigurationLocation.EEPROM, 6, readFunction)
                {
                }

                public ByteOrder ByteOrderDataBlock
                {
                    get
                    {
                        return (ByteOrder)data[3].GetBit(7);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[3], 7, value != ByteOrder.LittleEndian);
                    }
                }

                public ByteOrder ByteOrderUID
                {
                    get
                    {
                        return (ByteOrder)data[3].GetBit(4);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[3], 4, value != ByteOrder.LittleEndian);
                    }
                }

                public byte DataBlockAddress
                {
                    get
                    {
                        return data[11];
                    }
                    set
                    {
                        data[11] = value;
                    }
                }

                public byte DataBlockLength
                {
                    get
                    {
                        return data[12];
                    }
                    set
                    {
                        data[12] = value;
                    }
                }

                public byte DataBlockOffset
                {
                    get
                    {
                        return data[13];
                    }
                    set
                    {
                        data[13] = value;
                    }
                }

                public bool IndependentTransmission
                {
                    get
                    {
                        return data[4].IsBitSet(0);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[4], 0, value);
                    }
                }

                public ushort ScanLockTime
                {
                    get
                    {
                        return BigEndianConverter.ToUInt16(data, 6);
                    }
                    set
                    {
                        Array.Copy(BigEndianConverter.GetBytes(value), 0, data, 6, 2);
                    }
                }

                public bool ShouldReadDataBlock
                {
                    get
                    {
                        return data[3].IsBitSet(1);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[3], 1, value);
                    }
                }

                public bool ShouldReadMifareApplicationId
                {
                    get
                    {
                        return data[3].IsBitSet(5);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[3], 5, value);
                    }
                }

                public bool ShouldReadUID
                {
                    get
                    {
                        return data[3].IsBitSet(0);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[3], 0, value);
                    }
                }

                public bool UseBCDFormat
                {
                    get
                    {
                        return data[3].IsBitSet(2);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[3], 2, value);
                    }
                }

                public bool UsePrefix
                {
                    get
                    {
                        return data[3].IsBitSet(6);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[3], 6, value);
                    }
                }
            }

            /// <summary>
            /// Scan block 2 (EEPROM block 7): the data format sits in the low bits of byte 0, the
            /// separator code and user character in bytes 1-2, and the suffix code and user
            /// character in bytes 3-4.
            /// </summary>
            private class ConfigurationScanMode2 : ConfigurationBlock
            {
                private const string CHARACTER_USER = "__USER__";

                /// <summary>
                /// Codes are single bits; 0 means no character, and 128 means the user character in
                /// the following byte.
                /// </summary>
                private static readonly Dictionary<byte, string> mappingCharacter = new Dictionary<byte, string>
                {
                    { 0, string.Empty },
                    { 1, "\r\n" },
                    { 2, "\n" },
                    { 4, "\r" },
                    { 8, "\t" },
                    { 16, ";" },
                    { 32, "," },
                    { 64, " " },
                    { 128, CHARACTER_USER }
                };

                public ConfigurationScanMode2(Func<byte, byte[]> readFunction) : base(ConfigurationLocation.EEPROM, 7, readFunction)
                {
                }

                public DataFormat DataFormat
                {
                    get
                    {
                        return (DataFormat)data[0].GetBits(15);
                    }
                    set
                    {
                        BitExtensions.SetBits(ref data[0], 15, (byte)value);
                    }
                }

                /// <summary>
                /// A listed code returns its string, and code 128 returns the user character from
                /// byte 4; any other code, such as 3, throws. The setter stores a listed string by
                /// its code. A single unlisted character is stored as code 128 with its ASCII byte
                /// in byte 4, so "#" gives 128 followed by the byte for '#'. Longer unlisted
                /// strings throw.
                /// </summary>
                public string Suffix
                {
                    get
                    {
                        string character;
                        var key = data[3];
                        if (mappingCharacter.TryGetValue(key, out character))
                        {
                            if (character == CHARACTER_USER)
                            {
                                character = encoding.GetString(data, 4, 1);
                            }
                            return character;
                        }
                        throw new InvalidValueException(key, "Suffix");
                    }
                    set
                    {
                        byte key;
                        if (mappingCharacter.TryGetKey(value, out key))
                        {
                            data[3] = key;
                            return;
                        }
                        if (value.Length == 1)
                        {
                            data[3] = 128;
                            Array.Copy(encoding.GetBytes(value), 0, data, 4, 1);
                            return;
                        }
                        throw new InvalidValueException(value, "Suffix");
                    }
                }

                /// <summary>
                /// Same scheme as Suffix, using bytes 1 and 2.
                /// </summary>
                public string Seperator
                {
                    get
                    {
                        string character;
                        var key = data[1];
                        if (mappingCharacter.TryGetValue(key, out character))
                        {
                            if (character == CHARACTER_USER)
                            {
                                character = encoding.GetString(data, 2, 1);
                            }
                            return character;
                        }
                        throw new InvalidValueException(key, "Seperator");
                    }
                    set
                    {
                        byte key;
                        if (mappingCharacter.TryGetKey(value, out key))
                        {
                            data[1] = key;
                            return;
                        }
                        if (value.Length == 1)
                        {
                            data[1] = 128;
                            Array.Copy(encoding.GetBytes(value), 0, data, 2, 1);
                            return;
                        }
                        throw new InvalidValueException(value, "Seperator");
                    }
                }
            }

            /// <summary>
            /// Read mode block 1 (EEPROM block 11). Byte 0 bits 0, 1 and 3 select UID, data block
            /// and UID byte order, and byte 1 bit 1 selects the MAC address. The ByteOrderUID
            /// setter also sets bit 0 of byte 11 for little-endian.
            /// </summary>
            private class ConfigurationReadMode1 : ConfigurationBlock
            {
                public ConfigurationReadMode1(Func<byte, byte[]> readFunction) : base(ConfigurationLocation.EEPROM, 11, readFunction)
                {
                }

                public ByteOrder ByteOrderUID
                {
                    get
                    {
                        return (ByteOrder)data[0].GetBit(3);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[11], 0, value == ByteOrder.LittleEndian);
                        BitExtensions.SetBit(ref data[0], 3, value != ByteOrder.LittleEndian);
                    }
                }

                public bool ShouldReadDataBlock
                {
                    get
                    {
                        return data[0].IsBitSet(1);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[0], 1, value);
                    }
                }

                public bool ShouldReadMacAddress
                {
                    get
                    {
                        return data[1].IsBitSet(1);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[1], 1, value);
                    }
                }

                public bool ShouldReadUID
                {
                    get
                    {
                        return data[0].IsBitSet(0);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[0], 0, value);
                    }
                }
            }

            /// <summary>
            /// Read mode filter block (EEPROM block 12).
            /// </summary>
            private class ConfigurationReadModeFilter : ConfigurationBlock
            {
                public ConfigurationReadModeFilter(Func<byte, byte[]> readFunction) : base(ConfigurationLocation.EEPROM, 12, readFunction)
                {
                }

                /// <summary>
                /// Stored in bytes 0-1 in units of 100 ms. A stored 20 reads as 2000 ms, and
                /// writing 1550 ms stores 15 because the division result is truncated.
                /// </summary>
                public TimeSpan ValidTime
                {
                    get
                    {
                        return TimeSpan.FromMilliseconds(BigEndianConverter.ToUInt16(data, 0) * 100);
                    }
                    set
                    {
                        Array.Copy(BigEndianConverter.GetBytes((ushort)(value.TotalMilliseconds / 100d)), 0, data, 0, 2);
                    }
                }
            }

            /// <summary>
            /// Notification channel block (EEPROM block 49). It holds the IPv4 address in bytes
            /// 7-10, the port in bytes 11-12 and the hold time in seconds in byte 13. Byte 4 bit 0
            /// is the keep-alive flag, and bytes 5-6 the keep-alive interval in seconds.
            /// </summary>
            private class ConfigurationNotificationChannel : ConfigurationBlock
            {
                public ConfigurationNotificationChannel(Func<byte, byte[]> readFunction) : base(ConfigurationLocation.EEPROM, 49, readFunction)
                {
                }

                public IPAddress Address
                {
                    get
                    {
                        return new IPAddress(data.Skip(7).Take(4).ToArray());
                    }
                    set
                    {
                        Array.Copy(value.GetAddressBytes(), 0, data, 7, 4);
                    }
                }

                public ushort Port
                {
                    get
                    {
                        return BigEndianConverter.ToUInt16(data, 11);
                    }
                    set
                    {
                        Array.Copy(BigEndianConverter.GetBytes(value), 0, data, 11, 2);
                    }
                }

                public TimeSpan HoldTime
                {
                    get
                    {
                        return TimeSpan.FromSeconds(data[13]);
                    }
                    set
                    {
                        data[13] = (byte)value.TotalSeconds;
                    }
                }

                public bool KeepAliveEnabled
                {
                    get
                    {
                        return data[4].IsBitSet(0);
                    }
                    set
                    {
                        BitExtensions.SetBit(ref data[4], 0, value);
                    }
                }

                public TimeSpan KeepAliveIntervall
                {
                    get
                    {
                        return TimeSpan.FromSeconds(BigEndianConverter.ToUInt16(data, 5));
                    }
                    set
                    {
                        Array.Copy(BigEndianConverter.GetBytes((ushort)value.TotalSeconds), 0, data, 5, 2);
                    }
                }
            }

            /// <summary>
            /// Values match the single configuration bits they are cast from: 0 for little-endian,
            /// 1 for big-endian.
            /// </summary>
            private enum ByteOrder
            {
                LittleEndian = 0,
                BigEndian = 1
            }

            /// <summary>
            /// Cast into bit 7 of a block address.
            /// </summary>
            private enum ConfigurationLocation
            {
                RAM = 0,
                EEPROM = 1
            }

            private enum DataFormat
            {
                Raw = 0,
                ASCII = 2
            }

            /// <summary>
            /// None makes ActivateRelay and SetOutputs throw and keeps detections from driving
            /// outputs.
            /// </summary>
            private enum OutputMode
            {
                None = 0,
                Output1 = 1,
                Output2 = 2
            }

            /// <summary>
            /// IsoHostMode is 0, so a field not yet set from the interface block reads as ISO host
            /// mode.
            /// </summary>
            private enum ReaderMode
            {
                IsoHostMode = 0,
                ScanMode = 1,
                AccessMode = 2,
                NotificationMode = 3
            }

            private enum ScanMode
            {
                Asynchronous = 0,
                DataClock = 1
            }
        }

        /// <summary>
        /// Driver for readers with the XOR-checksummed protocol. Start checks that the device does
        /// not answer multijob polls and that bit 0 of configuration address 0 is set. No poll
        /// requests serial numbers; READ_SNR frames are decoded and answered with an output command
        /// whenever they arrive. Sends never wait. Replies are processed synchronously in Process
        /// and, when a pending request has the same command, complete its handle.
        /// </summary>
        public class RW : CardNumberDevice, IRelayDevice
        {
            private readonly byte address;
            private readonly uint relaisTime;

            /// <summary>
            /// Requests sent and not yet answered, matched by command code.
            /// </summary>
            private readonly List<Request> listRequests;

            private const byte COMMAND_READ_SNR = 17;
            private const byte COMMAND_DUMP_EEPROM = 98;
            private const byte COMMAND_GET_VERSION = 101;
            private const byte COMMAND_CONFIGURE_OUTPUTS = 112;
            private const byte COMMAND_SET_OUTPUTS = 113;

            #region State-Constants

            private const byte STATE_OK = 0;
            private const byte STATE_NO_TRANSPONDER = 1;
            private const byte STATE_DATA_ERROR = 2;
            private const byte STATE_WRITE_ERROR = 3;
            private const byte STATE_ADDRESS_ERROR = 4;
            private const byte STATE_WRONG_TRANSPONDER_TYPE = 5;
            private const byte STATE_READ_ERROR = 6;
            private const byte STATE_SELECT_ERROR = 7;
            private const byte STATE_AUTH_ERROR = 8;
            private const byte STATE_EEPROM_ERROR = 16;
            private const byte STATE_PARAMETER_RANGE_ERROR = 17;
            private const byte STATE_PASSWORD_CYCLE_ERROR = 18;
            private const byte STATE_MISSING_LOGIN = 19;
            private const byte STATE_LOGIN_FAILED = 20;
            private const byte STATE_PASSWORD_ERROR = 96;

            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_1 = 97;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_2 = 98;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_3 = 99;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_4 = 100;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_5 = 101;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_6 = 102;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_7 = 103;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_8 = 104;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_9 = 105;

            private const byte STATE_UNKNOWN_COMMAND = 128;
            private const byte STATE_TELEGRAM_LENGTH_ERROR = 129;
            private const byte STATE_COMMAND_NOT_AVAILABLE = 130;
            private const byte STATE_COM_ERROR = 131;

            #endregion

            #region Hardware-Constants

            private const byte TRANSPONDER_TYPE_H4001 = 0;
            private const byte TRANSPONDER_TYPE_HITAG1 = 1;
            /// <summary>
            /// Shares the value of TRANSPONDER_TYPE_HITAG1, so both types decode through the same
            /// branch.
            /// </summary>
            private const byte TRANSPONDER_TYPE_HITAG2 = TRANSPONDER_TYPE_HITAG1;
            private const byte TRANSPONDER_TYPE_V4050 = 3;

            #endregion

            #region Output-Constants

            private const byte OUTPUT_OFF = 0;
            private const byte OUTPUT_ON = 1;
            private const byte OUTPUT_FLASH = 3;

            private const byte OUTPUT_FLASH_1HZ = 3;
            private const byte OUTPUT_FLASH_2HZ = 2;
            private const byte OUTPUT_FLASH_4HZ = 1;
            private const byte OUTPUT_FLASH_8HZ = 0;

            #endregion

            /// <summary>
            /// Head-of-buffer frame length, or -1 when the next header must be read.
            /// </summary>
            private int packetSize = -1;

            public RW(
                IDeviceManagerService deviceManagerService,
                ISettingsService settingsService,
                EventBroker eventBroker,
                BaseClient client,
                long id,
                string name,
                int requestTimeout,
                byte address,
                uint relaisTime,
                bool leadingZeros
            ) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
                this.address = address;
                this.relaisTime = relaisTime;

                listRequests = new List<Request>();
            }

            #region IRelayDevice implementation

            /// <summary>
            /// The relay time is relaisTime / 5, so 1000 gives 200. The other three fields are 0,
            /// and the reply is not awaited.
            /// </summary>
            public void ActivateRelay(ActivateRelayCommand command)
            {
                var relaisTime = (ushort)(this.relaisTime / 5);
                Send(CreateSetOutputs(relaisTime, 0, 0, 0));
            }

            public void ReadRelayInfo(ReadRelayInfoCommand command)
            {
                throw new NotSupportedException();
            }

            #endregion

            /// <summary>
            /// Probes the device first. Any reply to a multijob poll other than
            /// STATE_UNKNOWN_COMMAND aborts the start, as does a configuration read of address 0
            /// whose first content byte lacks bit 0. Any other error, such as a timeout, is logged
            /// only under verbose logging, and start-up continues. On the first start the version
            /// is requested without waiting.
            /// </summary>
            protected override void Start(bool reconnect)
            {
                base.Start(reconnect);
                try
                {
                    var response = Send(CreateMultijobPoll(0)).WaitForResult(client.ReadTimeout);
                    if (response.State != STATE_UNKNOWN_COMMAND)
                    {
                        throw new UnrecoverableDeviceException("Device supports Multijob-Poll. Are you sure the device is a RW and not a RWA?");
                    }

                    response = Send(CreateReadConfiguration(0x00)).WaitForResult(client.ReadTimeout);
                    if (response.State != STATE_OK)
                    {
                        throw new Exception("Unhandled state: " + response.State.ToHexString("0x"));
                    }
                    if (!response.Content[0].IsBitSet(0))
                    {
                        throw new UnrecoverableDeviceException("Auto-Answer mode for serial number not enabled!");
                    }
                }
                catch (Exception exception)
                {
                    if (exception is UnrecoverableDeviceException)
                    {
                        throw;
                    }

                    if (logger.IsVerboseEnabled())
                    {
                        logger.Warn("Unable to detect actual device model!", exception);
                    }
                }

                if (!reconnect)
                {
                    Send(CreateGetVersion());
                }
            }

            protected override void Process()
            {
                try
                {
                    // Frames are standard only: the first byte is the total length.
                    if (packetSize == -1)
                    {
                        packetSize = buffer[0];
                    }
                    while (buffer.Count >= packetSize && packetSize > 0)
                    {
                        var data = buffer.Take(packetSize).ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + data.ToHexString(string.Empty, " "));
                        }
                        buffer.RemoveRange(0, packetSize);

                        try
                        {
                            var address = data[1];
                            var command = data[2];
                            var state = data[3];
                            // The XOR checksum covers all bytes but the last, which holds the
                            // expected value.
                            var bcc = CalculateChecksum(data, packetSize - 1);
                            var expected = data[packetSize - 1];
                            if (bcc == expected)
                            {
                                // The header is 4 bytes (length, address, command, state) and the
                                // checksum 1, so a 10-byte frame carries 5 content bytes starting
                                // at index 4.
                                var contentLength = packetSize - 4 - 1;
                                byte[] content = null;
                                if (contentLength > 0)
                                {
                                    content = new byte[contentLength];
                                    Array.Copy(data, 4, content, 0, contentLength);
                                }

                                // Frames without a pending request are still handled; only a
                                // matched request has its handle set and is removed from the list.
                                var request = listRequests
                                    .FirstOrDefault(p => p.Command == command);
                                ProcessResponse(command, state, content);
                                if (request != null)
                                {
                                    request.Handle.Set(new Response(command, state, content));
                                    listRequests.Remove(request);
                                }
                            }
                            else
                            {
                                if (!logger.IsVerboseEnabled())
                                {
                                    logger.Warn("<< " + data.ToHexString(string.Empty, " "));
                                }
                                throw new Exception("Checksum verification failed!");
                            }
                        }
                        finally
                        {
                            // The next length is the first value from TrimLeadingZeros, or -1 when
                            // the buffer is empty.
                            packetSize = buffer.Count > 0
                                ? buffer.TrimLeadingZeros().First()
                                : -1;
                        }
                    }
                }
                catch (Exception exception)
                {
                    HandleException("Error while processing response!", exception);
                }
            }

            /// <summary>
            /// GET_VERSION and READ_SNR have handlers whose exceptions propagate to Process. Other
            /// commands only log a warning when their state is not OK.
            /// </summary>
            private void ProcessResponse(byte command, byte state, byte[] content)
            {
                switch (command)
                {
                    case COMMAND_GET_VERSION:
                        ProcessGetVersionResponse(state, content);
                        return;
                    case COMMAND_READ_SNR:
                        ProcessReadSerialResponse(state, content);
                        return;
                }

                if (state != STATE_OK)
                {
                    logger.WarnFormat("Command {0} failed! (state={1})", command.ToHexString("0x"), state.ToHexString("0x"));
                }
            }

            /// <summary>
            /// Version reply: bytes 0-1 are the software version (major and minor), byte 3 the
            /// hardware type, and byte 4 is logged as supported transponders. Byte 2 is not read,
            /// and only STATE_OK is accepted.
            /// </summary>
            private void ProcessGetVersionResponse(byte state, byte[] content)
            {
                switch (state)
                {
                    case STATE_OK:
                        var softwareVersion = new byte[2];
                        Array.Copy(content, softwareVersion, 2);

                        var type = content[3];
                        var protocolVersion = content[4];

                        var deviceType = GetReaderName(type);
                        try
                        {
                            var version = new Version(softwareVersion[0], softwareVersion[1]);
                            UpdateDeviceInformation(string.Format("FEIG {0} (Firmware {1})", deviceType, version));
                        }
                        catch (Exception exception)
                        {
                            HandleException(Level.Warn, "Error updating device information!", exception);
                        }
 
                        //Optional diagnostic data
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("Software Revision: " + softwareVersion.ToHexString(string.Empty, "-")); // V x.y
                            logger.Verbose("Hardware Type: " + type.ToHexString("0x"));
                            logger.Verbose("Supported Transponders: " + protocolVersion.ToHexString("0x"));
                        }
                        break;
                    default:
                        throw new Exception("Unhandled state: " + state.ToHexString("0x"));
                }
            }

            /// <summary>
            /// content[0] is the transponder type. An H4001 serial is the last 4 bytes; any other
            /// type uses every byte after the type. The bytes are right-aligned in 8 zero bytes, so
            /// content 00 11 22 33 44 gives 00 00 00 00 11 22 33 44, read as one big-endian decimal
            /// number.
            /// </summary>
            private void ProcessReadSerialResponse(byte state, byte[] content)
            {
                switch (state)
                {
                    case STATE_OK:
                        var type = content[0];
                        var number = new byte[8];
                        switch (type)
                        {
                            case TRANSPONDER_TYPE_H4001:
                                var length = 4;
                                Array.Copy(content, content.Length - length, number, number.Length - length, length);
                                break;
                            default:
                                length = content.Length - 1;
                                Array.Copy(content, 1, number, number.Length - length, length);
                                break;
                        }
                        var cardId = BigEndianConverter.ToDecimalString(number, leadingZeros);
                        // An accepted card sends relay time relaisTime / 5 with 30, 200 and 0 in
                        // the remaining fields. A rejected card sends relay 0 with 200, 0 and 200.
                        if (OnCardNumberDetected(cardId))
                        {
                            var relaisTime = (ushort)(this.relaisTime / 5);
                            Send(CreateSetOutputs(relaisTime, 30, 200, 0));
                        }
                        else
                        {
                            Send(CreateSetOutputs(0, 200, 0, 200));
                        }
                        break;
                    default:
                        throw new Exception("Unhandled state: " + state.ToHexString("0x"));
                }
            }

            /// <summary>
            /// The frame is length, address, command, payload and an XOR byte; the length counts
            /// all of them and is 4 without payload. The request is registered before writing and
            /// removed if the write throws. The handle is returned without waiting.
            /// </summary>
            private ResultWaitHandle<Response> Send(Request command)
            {
                var length = 4;
                if (command.Data != null && command.Data.Length > 0)
                {
                    length += command.Data.Length;
                }
                var buffer = new byte[length];
                buffer[0] = (byte)length;
                buffer[1] = command.Address;
                buffer[2] = command.Command;
                if (command.Data != null && command.Data.Length > 0)
                {
                    Array.Copy(command.Data, 0, buffer, 3, command.Data.Length);
                }
                buffer[length - 1] = CalculateChecksum(buffer, length - 1);

                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose(">> " + buffer.ToHexString(string.Empty, " "));
                }
                try
                {
                    listRequests.Add(command);
                    client.Write(buffer);
                }
                catch
                {
                    listRequests.Remove(command);
                    throw;
                }
                return command.Handle;
            }

            private static string GetReaderName(byte type)
            {
                switch (type)
                {
                    case 20:
                        return "ID RW40.30";
                    case 30:
                        return "ID RW01";
                    case 31:
                        return "ID RW01 Crypto";
                    case 40:
                        return "ID RW02";
                    case 41:
                        return "ID RW02 Crypto (441/#)";
                    case 42:
                        return "ID RW02 (441/#)";
                    case 44:
                        return "ID RW02 (520/#)";
                    case 50:
                        return "ID RW24-1";
                    case 51:
                        return "ID RW24-1 Crypto";
                    case 70:
                        return "ID RW12";
                    case 71:
                        return "ID RW12 Crypto";
                    case 80:
                        return "ID MLS.TRI-A";
                    default:
                        return "Unknown";
                }
            }
            /// <summary>
            /// XOR of the first length bytes. For the version request to address 1, 04 01 65 (hex),
            /// it gives 60.
            /// </summary>
            private static byte CalculateChecksum(byte[] buffer, int length)
            {
                byte sum = 0x00;
                for (var i = 0; i < length; i++)
                {
                    sum ^= buffer[i];
                }
                return sum;
            }

            private Request CreateGetVersion()
            {
                return new Request(address, COMMAND_GET_VERSION);
            }

            /// <summary>
            /// Uses command code 0x01, the same value as RWA's COMMAND_MULTIJOB_POLL, with the
            /// action as a big-endian ushort. Start sends action 0 only to see whether the device
            /// knows the command.
            /// </summary>
            private Request CreateMultijobPoll(ushort action)
            {
                var data = new List<byte>();
                data.AddRange(BigEndianConverter.GetBytes(action));

                return new Request(address, 0x01, data.ToArray());
            }

            /// <summary>
            /// The payload is four raw bytes in parameter order.
            /// </summary>
            private Request CreateConfigureOutputs(byte idle, byte active, byte flashIdle, byte flashActive)
            {
                var data = new[] { idle, active, flashIdle, flashActive };
                return new Request(address, COMMAND_CONFIGURE_OUTPUTS, data);
            }

            /// <summary>
            /// Packs beep in bits 4-5, red in bits 2-3 and green in bits 0-1.
            /// </summary>
            private static byte CreateOutput(byte beep, byte red, byte green)
            {
                return (byte)(((beep & 3) << 4) | ((red & 3) << 2) | (green & 3));
            }

            /// <summary>
            /// The payload is four big-endian ushorts, 8 bytes in the order relay, beep, red,
            /// green.
            /// </summary>
            private Request CreateSetOutputs(ushort relais, ushort beep, ushort red, ushort green)
            {
                var data = new List<byte>();
                data.AddRange(BigEndianConverter.GetBytes(relais));
                data.AddRange(BigEndianConverter.GetBytes(beep));
                data.AddRange(BigEndianConverter.GetBytes(red));
                data.AddRange(BigEndianConverter.GetBytes(green));
                return new Request(address, COMMAND_SET_OUTPUTS, data.ToArray());
            }

            /// <summary>
            /// The parameter is the address to dump; the device address comes from the field.
            /// </summary>
            private Request CreateReadConfiguration(byte address)
            {
                return new Request(
                    this.address,
                    COMMAND_DUMP_EEPROM,
                    new[] { address });
            }
        }

        /// <summary>
        /// Driver for XOR-protocol readers with multijob commands, used synchronously: SendAndWait
        /// writes one frame, stores it in lastCommand and blocks until Process completes it. Poll
        /// reads the serial number through ExecuteMultijob, reports new cards with their locker
        /// states and drives the outputs. Locker commands read and write transponder segments
        /// through the IMegalockDevice methods on the same send path. lockPolling keeps Poll, relay
        /// and locker commands from overlapping.
        /// </summary>
        public class RWA : CardNumberPollingDevice, IRelayDevice, ILockerInfoDevice, IMegalockDevice
        {
            private readonly byte address;
            private readonly uint relaisTime;
            /// <summary>
            /// Segment configuration for locker data; null leaves the locker features unconfigured.
            /// </summary>
            private readonly DeviceDataCarrierConfigurationDto transponderConfiguration;

            /// <summary>
            /// The single outstanding request, which Process completes with the next valid frame.
            /// </summary>
            private Request lastCommand;
            /// <summary>
            /// Last card reported by Poll. While the same card stays on the reader it is not
            /// reported again, and a no-transponder poll clears it.
            /// </summary>
            private string lastNumber;
            /// <summary>
            /// Set from the hardware type in the version reply; it stays false until the first
            /// start reads that reply.
            /// </summary>
            private bool hasOutputs;

            private const byte COMMAND_MULTIJOB_POLL = 0x01;
            private const byte COMMAND_MULTIJOB_STATE = 0x02;
            private const byte COMMAND_ADVANCED_MULTIJOB_POLL = 0x03;
            private const byte COMMAND_DUMP_EEPROM = 98;
            private const byte COMMAND_GET_VERSION = 101;
            private const byte COMMAND_SET_OUTPUTS = 117;

            #region State-Constants

            private const byte STATE_OK = 0;
            private const byte STATE_NO_TRANSPONDER = 1;
            private const byte STATE_DATA_ERROR = 2;
            private const byte STATE_WRITE_ERROR = 3;
            private const byte STATE_ADDRESS_ERROR = 4;
            private const byte STATE_WRONG_TRANSPONDER_TYPE = 5;
            private const byte STATE_READ_ERROR = 6;
            private const byte STATE_SELECT_ERROR = 7;
            private const byte STATE_AUTH_ERROR = 8;
            private const byte STATE_ACCOUNT_RANGE_ERROR = 9;
            private const byte STATE_TRANSPONDER_CHANGED = 10;
            /// <summary>
            /// Returned while the reader is busy; SendAndRetry repeats the request for as long as
            /// this state comes back.
            /// </summary>
            private const byte STATE_BUSY = 15;
            private const byte STATE_EEPROM_ERROR = 16;
            private const byte STATE_PARAMETER_RANGE_ERROR = 17;
            private const byte STATE_PASSWORD_CYCLE_ERROR = 18;
            private const byte STATE_MISSING_LOGIN = 19;
            private const byte STATE_LOGIN_FAILED = 20;
            private const byte STATE_PASSWORD_ERROR = 96;

            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_1 = 97;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_2 = 98;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_3 = 99;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_4 = 100;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_5 = 101;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_6 = 102;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_7 = 103;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_8 = 104;
            private const byte STATE_PASSWORD_TRANSPONDER_ERROR_9 = 105;

            private const byte STATE_UNKNOWN_COMMAND = 128;
            private const byte STATE_TELEGRAM_LENGTH_ERROR = 129;
            private const byte STATE_COMMAND_NOT_AVAILABLE = 130;
            private const byte STATE_COM_ERROR = 131;

            #endregion

            #region Hardware-Constants

            private const byte TRANSPONDER_TYPE_H4001 = 0;
            private const byte TRANSPONDER_TYPE_HITAG1 = 1;
            private const byte TRANSPONDER_TYPE_HITAG2 = TRANSPONDER_TYPE_HITAG1;

            #endregion

            #region Output-Constants

            private const byte OUTPUT_UNCHANGED = 0;
            private const byte OUTPUT_ON = 1;
            private const byte OUTPUT_OFF = 2;
            private const byte OUTPUT_FLASH = 3;

            private const byte OUTPUT_FLASH_1HZ = 3;
            private const byte OUTPUT_FLASH_2HZ = 2;
            private const byte OUTPUT_FLASH_4HZ = 1;
            private const byte OUTPUT_FLASH_8HZ = 0;
            #endregion

            /// <summary>
            /// Action flag for a multijob poll that reads the serial number.
            /// </summary>
            [Flags]
            private enum PollAction : ushort
            {
                RD_SNR = 0x0002
            }

            /// <summary>
            /// Action flags of an advanced multijob poll, combined with OR. The reply's first two
            /// bytes carry the same bits for the actions that returned data.
            /// </summary>
            [Flags]
            private enum AdvancedPollAction : ushort
            {
                RD_LK = 0x0002,
                RD_SK = 0x0010,
                RD_DT = 0x0080,
                WR_DT = 0x0100,
            }

            private int packetSize = -1;

            /// <summary>
            /// Serialises Poll with the relay and locker commands so that requests and their
            /// replies do not interleave.
            /// </summary>
            private readonly object lockPolling = new object();

            public RWA(
                IDeviceManagerService deviceManagerService,
                ISettingsService settingsService,
                EventBroker eventBroker,
                BaseClient client,
                long id,
                string name,
                int requestTimeout,
                byte address,
                uint relaisTime,
                bool leadingZeros,
                DeviceDataCarrierConfigurationDto transponderConfiguration
            ) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, 250, true, leadingZeros)
            {
                this.address = address;
                this.relaisTime = relaisTime;
                this.transponderConfiguration = transponderConfiguration;
            }

            #region IRelayDevice implementation

            /// <summary>
            /// The relay time is relaisTime / 100 (3000 gives 30), with LED and buzzer states
            /// unchanged. Any reply other than STATE_OK throws.
            /// </summary>
            public void ActivateRelay(ActivateRelayCommand command)
            {
                lock (this.lockPolling)
                {
                    var relaisTime = (ushort) (this.relaisTime / 100);
                    var response = SendAndRetry(CreateSetOutputs(OUTPUT_UNCHANGED, OUTPUT_UNCHANGED, 0, relaisTime));
                    if (response.State != STATE_OK)
                    {
                        throw new Exception("Unhandled state: " + response.State.ToHexString("0x"));
                    }
                }
            }

            public void ReadRelayInfo(ReadRelayInfoCommand command)
            {
                throw new NotSupportedException();
            }

            #endregion

            #region ILockerInfoDevice implementation

            /// <summary>
            /// Fills the locker info while holding lockPolling, because card validation and segment
            /// reads talk to the reader. It then sends the event without the lock and waits for it.
            /// Errors reported for the event mark the result unsuccessful, and readers with outputs
            /// then signal the outcome with relay time 0.
            /// </summary>
            public void ReadLockerInfo(LockerInfoCommand command)
            {
                var result = new ReadLockerInfoEventDto
                {
                    CommandId = command.Id,
                    CardNumber = command.CardNumber
                };

                bool success;
                lock (this.lockPolling)
                {
                    success = this.PrepareReadLockerInfoEventDto(result, this.transponderConfiguration?.Segments);
                }

                SendEventAsync(result, errors =>
                    {
                        errors.ForEach(e => logger.Error(e.Message));
                        success = false;
                    })
                    .Wait();

                if (hasOutputs)
                {
                    lock (this.lockPolling)
                    {
                        this.SetOutputs(success, 0);
                    }
                }
            }

            public void WriteLockerInfo(LockerInfoCommand command)
            {
                // Only segments marked WriteLockerValidity are written. With none, or with no
                // configuration, the method returns and warns only under verbose logging.
                var configurations = this.transponderConfiguration?.Segments
                    .Where(c => c.WriteLockerValidity)
                    ?.ToList();

                if (configurations == null || !configurations.Any())
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Warn("Locker checkin disabled!");
                    }
                    return;
                }
                lock (this.lockPolling)
                {
                    try
                    {
                        // The card on the reader must be the one named in the command before
                        // anything is written.
                        this.ValidateCard(command.CardNumber);

                        foreach (var configuration in configurations)
                        {
                            // Each supported segment is read (key and date data), its
                            // availabilities are cleared and its validity is set; Save then writes
                            // the date part back. OffsetCheckin gives now to now plus the
                            // configured offset, DayOfCheckin the whole current day, and Infinite
                            // clears both dates; other values leave the dates as read.
                            // Addresses[1] is the date address, so a segment needs two addresses.
                            var lockerValidity = configuration.LockerValidity.Value;
                            if (configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockL || configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockS)
                            {
                                var address1 = configuration.Addresses[0];
                                var address2 = configuration.Addresses[1];

                                Megalock.LockerSegment locker;
                                if (configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockL)
                                {
                                    locker = new Megalock.LK(this, address1, address2, configuration.TryGetValue("VerifyChecksum", true));
                                }
                                else if (configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockS)
                                {
                                    locker = new Megalock.SK(this, address1, address2);
                                }
                                else
                                {
                                    throw new InvalidOperationException("Unsupported segment type!");
                                }
                                locker.Availabilities = null;
                                if (lockerValidity == LockerValidity.OffsetCheckin)
                                {
                                    locker.ValidFrom = Now;
                                    locker.ValidTo = Now.Add(configuration.LockerValidityCheckinOffset.Value);
                                }
                                else if (lockerValidity == LockerValidity.DayOfCheckin)
                                {
                                    locker.ValidFrom = Now.StartOfDay();
                                    locker.ValidTo = Now.EndOfDay();
                                }
                                else if (lockerValidity == LockerValidity.Infinite)
                                {
                                    locker.ValidFrom = null;
                                    locker.ValidTo = null;
                                }
                                locker.Save();
                            }
                            else
                            {
                                throw new InvalidOperationException("Unsupported segment type!");
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Errors are logged, not rethrown; segments saved before the error stay
                        // written.
                        HandleException("Error writing locker info!", exception);
                    }
                }
            }

            /// <summary>
            /// Uses the same selection and checks as WriteLockerInfo but only ends validity.
            /// ValidTo becomes now, or is cleared for Infinite segments, and ValidFrom is left as
            /// read.
            /// </summary>
            public void ResetLockerInfo(LockerInfoCommand command)
            {
                var configurations = this.transponderConfiguration?.Segments
                    .Where(c => c.WriteLockerValidity)
                    ?.ToList();

                if (configurations == null || !configurations.Any())
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Warn("Locker checkin disabled!");
                    }
                    return;
                }
                lock (this.lockPolling)
                {
                    try
                    {
                        this.ValidateCard(command.CardNumber);

                        foreach (var configuration in configurations)
                        {
                            var lockerValidity = configuration.LockerValidity.Value;
                            if (configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockL || configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockS)
                            {
                                var address1 = configuration.Addresses[0];
                                var address2 = configuration.Addresses[1];
 
                                Megalock.LockerSegment locker;
                                if (configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockL)
                                {
                                    locker = new Megalock.LK(this, address1, address2, configuration.TryGetValue("VerifyChecksum", true));
                                }
                                else if (configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockS)
                                {
                                    locker = new Megalock.SK(this, address1, address2);
                                }
                                else
                                {
                                    throw new InvalidOperationException("Unsupported segment type!");
                                }
                                locker.Availabilities = null;
                                if (lockerValidity == LockerValidity.Infinite)
                                {
                                    locker.ValidTo = null;
                                }
                                else
                                {
                                    locker.ValidTo = Now;
                                }
                                locker.Save();
                            }
                            else
                            {
                                throw new InvalidOperationException("Unsupported segment type!");
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        HandleException("Error writing locker info!", exception);
                    }
                }
            }

            #endregion

            /// <summary>
            /// Returns the lock state per segment id for segments marked PreventCheckoutWhenLocked.
            /// Only LK segments are read, and only their key part (no date address). A segment that
            /// fails maps to null, and the rest are still read.
            /// </summary>
            private Dictionary<long, LockerState?> GetLockerStates()
            {
                var states = new Dictionary<long, LockerState?>();

                var configurations = this.transponderConfiguration?.Segments
                    .Where(c => c.PreventCheckoutWhenLocked)
                    .ToList();
                if (configurations != null && configurations.Any())
                {
                    foreach (var configuration in configurations)
                    {
                        try
                        {
                            if (configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockL)
                            {
                                var address = configuration.Addresses[0];
                                var verifyChecksum = configuration.TryGetValue("VerifyChecksum", true);
                                var locker = new Megalock.LK(this, address, null, verifyChecksum);
                                states.Add(configuration.Id, locker.IsLocked ? LockerState.Closed : LockerState.Open);
                            }
                            else
                            {
                                throw new InvalidOperationException("Unsupported segment type!");
                            }
                        }
                        catch (Exception exception)
                        {
                            logger.Error($"Error reading locker segment (id={configuration.Id})", exception);
                            states.Add(configuration.Id, null);
                        }
                    }
                }

                return states;
            }

            /// <summary>
            /// Returns false after adding an error code in five cases: a card on the reader that
            /// differs from the command's card, a missing configuration, an unsupported segment
            /// type, a failed read, or no configured segments. Otherwise it fills one entry per LK
            /// segment and returns true.
            /// </summary>
            private bool PrepareReadLockerInfoEventDto(ReadLockerInfoEventDto result, List<DeviceDataCarrierSegmentDto> segmentConfigurations)
            {
                try
                {
                    this.ValidateCard(result.CardNumber);
                }
                catch (ErrorResponseException exception)
                {
                    result.AddError(exception.Code);
                    return false;
                }

                if (segmentConfigurations == null)
                {
                    result.AddError("errormessage.device.invalid.configuration");
                    return false;
                }

                try
                {
                    var segments = new List<LockerInfoSegmentDto>();
                    foreach (var configuration in segmentConfigurations)
                    {
                        if (configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockL)
                        {
                            var address1 = configuration.Addresses[0];
                            // The date address is optional here; without it, ValidTo, reported as
                            // ExpirationDate, is null.
                            var address2 = configuration.Addresses.ElementAtOrNull(1);
                            var verifyChecksum = configuration.TryGetValue("VerifyChecksum", true);

                            var locker = new Megalock.LK(this, address1, address2, verifyChecksum);
                            if (locker.BatteryWarning)
                            {
                                // With several segments, the last one with a battery warning wins.
                                result.BatteryWarningForLockerNumber = locker.LockerNumber;
                            }
                            segments.Add(new LockerInfoSegmentDto
                            {
                                Name = configuration.Name,
                                LockerNumber = locker.LockerNumber,
                                LockerState = locker.IsLocked ? LockerState.Closed : LockerState.Open,
                                LockerValidity = configuration.LockerValidity,
                                ExpirationDate = locker.ValidTo
                            });
                        }
                        else if (configuration.Type == DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockS)
                        {
                            // SK segments throw here; the general catch turns that into the
                            // unknown-error code.
                            throw new NotSupportedException();
                        }
                        else
                        {
                            throw new ErrorResponseException("Unsupported segment type!", "errormessage.device.invalid.configuration");
                        }
                    }
                    if (!segments.Any())
                    {
                        result.AddError("errormessage.device.locker.not.used");
                        return false;
                    }
                    result.LockerSegments = segments;
                    return true;
                }
                catch (ErrorResponseException exception)
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Error("Error reading locker segment!", exception);
                    }
                    result.AddError(exception.Code);
                    return false;
                }
                catch (Exception exception)
                {
                    logger.Error("Error reading locker segment!", exception);
                    result.AddError("errormessage.device.unknown.error");
                    return false;
                }
            }

            #region IMegalockDevice implementation

            /// <summary>
            /// Reads a key segment, and optionally its date block, with one advanced multijob poll.
            /// The transponder address carries the key address in the low bits (shifted left by 2
            /// for SK) and the date address in bits 4-5. An LK read with key 1 and date 2 therefore
            /// uses address 0x0021 with actions RD_LK | RD_DT = 0x0082. The reply's first two bytes
            /// are the state word; the rest is returned, key first and date after.
            /// </summary>
            public byte[] ReadSegment(Type type, byte keyAddress, byte? dateAddress)
            {
                // Both addresses must be in the range 0 to 3.
                if (keyAddress > 3)
                {
                    throw new ArgumentOutOfRangeException("keyAddress");
                }
                if (dateAddress.HasValue && dateAddress > 3)
                {
                    throw new ArgumentOutOfRangeException("dateAddress");
                }

                AdvancedPollAction action;
                if (type == typeof(Megalock.LK))
                {
                    action = AdvancedPollAction.RD_LK;
                }
                else if (type == typeof(Megalock.SK))
                {
                    action = AdvancedPollAction.RD_SK;
                    keyAddress <<= 2;
                }
                else
                {
                    throw new InvalidOperationException("Unsupported segment type!");
                }
                var command = dateAddress.HasValue
                    ? CreateAdvancedMultijobPoll(action | AdvancedPollAction.RD_DT, (byte)(dateAddress.Value << 4 | keyAddress))
                    : CreateAdvancedMultijobPoll(action, keyAddress);
                var result = ExecuteMultijob(command);

                var state1 = BigEndianConverter.ToUInt16(result.Content, 0);
                // A non-OK state is mapped to an error code: no card, no data for the segment
                // action, or no data for the date read. Anything else is a generic error.
                if (result.State != STATE_OK)
                {
                    if (result.State == STATE_NO_TRANSPONDER)
                    {
                        throw new ErrorResponseException("No card on reader!", "errormessage.device.invalid.card.number");
                    }
                    if ((state1 & (uint)action) == 0)
                    {
                        throw new ErrorResponseException($"No data for action '{action}' (state={result.State.ToHexString("0x")})", "errormessage.device.invalid.locker.info");
                    }
                    else if (dateAddress != null && (state1 & (uint)AdvancedPollAction.RD_DT) == 0)
                    {
                        throw new ErrorResponseException($"No data for action 'RD_DT' (state={result.State.ToHexString("0x")})", "errormessage.device.invalid.locker.info");
                    }
                    else
                    {
                        throw new Exception("Unhandled state: " + result.State.ToHexString("0x"));
                    }
                }

                return result.Content.Skip(2).ToArray();
            }

            /// <summary>
            /// Writes a date block with WR_DT. The date address goes into bits 4-5 of the
            /// transponder address (2 gives 0x20), and the data follows it in the payload.
            /// </summary>
            public void WriteDate(byte address, byte[] data)
            {
                var result = ExecuteMultijob(CreateAdvancedMultijobPoll(AdvancedPollAction.WR_DT, (byte)(address << 4), data));
                if (result.State == STATE_NO_TRANSPONDER)
                {
                    throw new ErrorResponseException("No card on reader!", "errormessage.device.invalid.card.number");
                }
                else if (result.State != STATE_OK)
                {
                    throw new Exception("Unhandled state: " + result.State.ToHexString("0x"));
                }
            }

            #endregion

            /// <summary>
            /// Probes with a multijob poll first: STATE_UNKNOWN_COMMAND aborts the start, while
            /// other errors are logged only under verbose logging. On the first start the version
            /// reply is handled here, before base.Start, so hasOutputs is already set by then.
            /// </summary>
            protected override void Start(bool reconnect)
            {
                try
                {
                    var response = SendAndRetry(CreateMultijobPoll(PollAction.RD_SNR));
                    if (response.State == STATE_UNKNOWN_COMMAND)
                    {
                        throw new UnrecoverableDeviceException("Device does not support Multijob-Poll. Are you sure the device is a RWA and not a RW?");
                    }
                }
                catch (Exception exception)
                {
                    if (exception is UnrecoverableDeviceException)
                    {
                        throw;
                    }

                    if (logger.IsVerboseEnabled())
                    {
                        logger.Warn("Unable to detect actual device model!", exception);
                    }
                }

                if (!reconnect)
                {
                    var response = SendAndRetry(CreateGetVersion());
                    ProcessGetVersionResponse(response.State, response.Content);
                }

                base.Start(reconnect);
            }

            /// <summary>
            /// Makes one serial-number read per call under lockPolling. A new number is reported
            /// together with the current locker states and may drive the outputs with relay time
            /// relaisTime / 100; the same number again returns without doing anything.
            /// STATE_DATA_ERROR from ExecuteMultijob reaches the default case and throws.
            /// </summary>
            protected override void Poll(CancellationToken cancellationToken)
            {
                lock (this.lockPolling)
                {
                    var result = ExecuteMultijob(CreateMultijobPoll(PollAction.RD_SNR));
                    switch (result.State)
                    {
                        case STATE_OK:
                            var number = ReadSerialResponse(result.Content);
                            if (number == lastNumber)
                            {
                                return;
                            }
                            lastNumber = number;

                            var states = GetLockerStates();
                            var isAuthorized = OnCardNumberDetected(number, states);
                            if (hasOutputs)
                            {
                                SetOutputs(isAuthorized, (ushort)(relaisTime / 100));
                            }
                            break;
                        case STATE_NO_TRANSPONDER:
                            if (logger.IsVerboseEnabled())
                            {
                                logger.Verbose("No transponder found!");
                            }
                            // Clear cache, so that the same card can appear multiple times!
                            lastNumber = null;
                            break;
                        default:
                            throw new Exception("Unhandled state: " + result.State.ToHexString("0x"));
                    }
                }
            }

            /// <summary>
            /// Uses the same framing and XOR check as RW.Process, but every valid frame completes
            /// lastCommand; the echoed command is not compared.
            /// </summary>
            protected override void Process()
            {
                try
                {
                    if (packetSize == -1)
                    {
                        packetSize = buffer[0];
                    }
                    while (buffer.Count >= packetSize && packetSize > 0)
                    {
                        var data = buffer.Take(packetSize).ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + data.ToHexString(string.Empty, " "));
                        }
                        buffer.RemoveRange(0, packetSize);

                        try
                        {
                            var address = data[1];
                            var command = data[2];
                            var state = data[3];
                            var bcc = CalculateChecksum(data, packetSize - 1);
                            var expected = data[packetSize - 1];
                            if (bcc == expected)
                            {
                                var contentLength = packetSize - 4 - 1;
                                byte[] content = null;
                                if (contentLength > 0)
                                {
                                    content = new byte[contentLength];
                                    Array.Copy(data, 4, content, 0, contentLength);
                                }

                                lastCommand.Handle.Set(new Response(command, state, content));
                                lastCommand = null;
                            }
                            else
                            {
                                if (!logger.IsVerboseEnabled())
                                {
                                    logger.Warn("<< " + data.ToHexString(string.Empty, " "));
                                }
                                throw new Exception("Checksum verification failed!");
                            }
                        }
                        finally
                        {
                            packetSize = buffer.Count > 0
                                ? buffer.TrimLeadingZeros().First()
                                : -1;
                        }
                    }
                }
                catch (Exception exception)
                {
                    HandleException("Error while processing response!", exception);
                }
            }

            /// <summary>
            /// Version reply: bytes 0-1 are the software version, byte 2 the device function, byte
            /// 3 the hardware type and byte 4 the supported transponders. The hardware type names
            /// the device and decides hasOutputs.
            /// </summary>
            private void ProcessGetVersionResponse(byte state, byte[] content)
            {
                switch (state)
                {
                    case STATE_OK:
                        var softwareVersion = new byte[2];
                        Array.Copy(content, softwareVersion, 2);

                        var deviceFunction = content[2];
                        var type = content[3];
                        var protocolVersion = content[4];

                        var deviceType = GetReaderName(type);
                        try
                        {
                            var version = new Version(softwareVersion[0], softwareVersion[1]);
                            UpdateDeviceInformation(string.Format("FEIG {0} (Firmware {1})", deviceType, version));
                        }
                        catch (Exception exception)
                        {
                            HandleException(Level.Warn, "Error updating device information!", exception);
                        }
 
                        //Optional diagnostic data
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("Software Revision: " + softwareVersion.ToHexString(string.Empty, "-")); // V x.y
                            logger.Verbose("Device Function: " + deviceFunction.ToHexString("0x"));
                            logger.Verbose("Hardware Type: " + type.ToHexString("0x"));
                            logger.Verbose("Supported Transponders: " + protocolVersion.ToHexString("0x"));
                        }

                        // Only the listed hardware types get outputs; type 20 and unknown types do
                        // not.
                        switch (type)
                        {
                            case 30: //ID RWA01
                            case 31: //ID RWA01 Crypto
                            case 40: //ID RWA02	
                            case 41: //ID RWA02 Crypto
                            case 42: //ID RWA02 (441/#)
                            case 44: //ID RWA02 (520/#)
                            case 50: //ID RWA24-1	
                            case 51: //ID RWA24-1 Crypto
                            case 70: //ID RWA12	
                            case 71: //ID RWA12 Crypto
                            case 80: //ID MLS.TRI-A
                                hasOutputs = true;
                                break;
                            default:
                                hasOutputs = false;
                                break;
                        }
                        break;
                    default:
                        throw new Exception("Unhandled state: " + state.ToHexString("0x"));
                }
            }

            /// <summary>
            /// A multijob runs in two steps. The job request must return STATE_OK; then, after the
            /// inherited Delay, a multijob state request fetches the result. STATE_OK,
            /// STATE_NO_TRANSPONDER and STATE_DATA_ERROR are returned for the caller to interpret,
            /// and every other state in either step throws.
            /// </summary>
            private Response ExecuteMultijob(Request request)
            {
                var response = this.SendAndRetry(request);
                switch (response.State)
                {
                    case STATE_OK:
                        Thread.Sleep(Delay);
                        response = this.SendAndRetry(CreateMultijobState());
                        switch (response.State)
                        {
                            case STATE_OK:
                            case STATE_NO_TRANSPONDER:
                            case STATE_DATA_ERROR:
                                return response;
                            default:
                                throw new Exception("Unhandled state: " + response.State.ToHexString("0x"));
                        }
                    default:
                        throw new Exception("Unhandled state: " + response.State.ToHexString("0x"));
                }
            }

            /// <summary>
            /// The content is a two-byte state word, the transponder type and the serial. An H4001
            /// serial is the last 4 bytes; other types use every byte from index 3. The bytes are
            /// right-aligned in 8 zero bytes, so 00 02 01 AA BB CC DD EE gives 00 00 00 AA BB CC DD
            /// EE, returned as a big-endian decimal string.
            /// </summary>
            private string ReadSerialResponse(byte[] content)
            {
                var state1 = new byte[2];
                Array.Copy(content, state1, 2);

                var type = content[2];
                var number = new byte[8];
                switch (type)
                {
                    case TRANSPONDER_TYPE_H4001:
                        var length = 4;
                        Array.Copy(content, content.Length - length, number, number.Length - length, length);
                        break;
                    default:
                        length = 3;
                        var remaining = content.Length - length;
                        Array.Copy(content, length, number, number.Length - remaining, remaining);
                        break;
                }
                return BigEndianConverter.ToDecimalString(number, leadingZeros);
            }

            /// <summary>
            /// Accepted: output state 0x09 (beeper unchanged, red off, green on), flash state 0x10,
            /// output time 10 and the given relay time. Denied: output state 0x16 (beeper and red
            /// on, green off), no flash, output time 10 and no relay.
            /// </summary>
            private void SetOutputs(bool isAuthorized, ushort relaisTime)
            {
                if (isAuthorized)
                {
                    SendAndRetry(CreateSetOutputs(CreateOutput(OUTPUT_UNCHANGED, OUTPUT_OFF, OUTPUT_ON), CreateOutput(1, 0, 0), 10, relaisTime));
                }
                else
                {
                    SendAndRetry(CreateSetOutputs(CreateOutput(OUTPUT_ON, OUTPUT_ON, OUTPUT_OFF), 0, 10, 0));
                }
            }

            /// <summary>
            /// Sends the same request again for as long as the reader answers STATE_BUSY, then
            /// returns the first other reply.
            /// </summary>
            private Response SendAndRetry(Request command)
            {
                Response response;
                do
                {
                    response = SendAndWait(command);
                    if (response.State == STATE_BUSY)
                    {
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("Device busy, retry!");
                        }
                    }
                }
                while (response.State == STATE_BUSY);
                return response;
            }

            /// <summary>
            /// Frames the request like RW.Send and stores it as lastCommand before writing, so
            /// Process can complete it. It then blocks up to client.ReadTimeout for the reply. Any
            /// exception, from the write or the wait, clears lastCommand and is rethrown.
            /// </summary>
            private Response SendAndWait(Request command)
            {
                var length = 4;
                if (command.Data != null && command.Data.Length > 0)
                {
                    length += command.Data.Length;
                }
                var buffer = new byte[length];
                buffer[0] = (byte)length;
                buffer[1] = command.Address;
                buffer[2] = command.Command;
                if (command.Data != null && command.Data.Length > 0)
                {
                    Array.Copy(command.Data, 0, buffer, 3, command.Data.Length);
                }
                buffer[length - 1] = CalculateChecksum(buffer, length - 1);

                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose(">> " + buffer.ToHexString(string.Empty, " "));
                }
                try
                {
                    lastCommand = command;
                    client.Write(buffer);
                    return command.Handle.WaitForResult(client.ReadTimeout);
                }
                catch
                {
                    lastCommand = null;
                    throw;
                }
            }

            private static string GetReaderName(byte type)
            {
                switch (type)
                {
                    case 20:
                        return "ID RWA40.30";
                    case 30:
                        return "ID RWA01";
                    case 31:
                        return "ID RWA01 Crypto";
                    case 40:
                        return "ID RWA02";
                    case 41:
                        return "ID RWA02 Crypto";
                    case 42:
                        return "ID RWA02 (441/#)";
                    case 44:
                        return "ID RWA02 (520/#)";
                    case 50:
                        return "ID RWA24-1";
                    case 51:
                        return "ID RWA24-1 Crypto";
                    case 70:
                        return "ID RWA12";
                    case 71:
                        return "ID RWA12 Crypto";
                    case 80:
                        return "ID MLS.TRI-A";
                    default:
                        return "Unknown";
                }
            }

            /// <summary>
            /// When the inherited idle timer fires, the connection is re-established; a failed
            /// attempt is logged and reported as a lost connection.
            /// </summary>
            protected override void OnIdleTimerElapsed()
            {
                try
                {
                    Reconnect();
                }
                catch (Exception exception)
                {
                    logger.Error("Reconnect failed!", exception);
                    OnConnectionLost();
                }
            }

            /// <summary>
            /// Idle period of 10 seconds before OnIdleTimerElapsed runs.
            /// </summary>
            protected override TimeSpan IdleTimeout => TimeSpan.FromSeconds(10);

            /// <summary>
            /// XOR of the first length bytes, as in RW.
            /// </summary>
            private static byte CalculateChecksum(byte[] buffer, int length)
            {
                byte sum = 0x00;
                for (var i = 0; i < length; i++)
                {
                    sum ^= buffer[i];
                }
                return sum;
            }

            /// <summary>
            /// Reads the serial currently on the reader and compares its decimal string with the
            /// expected number. No card, a different card and any other non-OK state each throw an
            /// ErrorResponseException with the card-number error code.
            /// </summary>
            private void ValidateCard(string expectedNumber)
            {
                var response = ExecuteMultijob(CreateMultijobPoll(PollAction.RD_SNR));
                if (response.State == STATE_NO_TRANSPONDER)
                {
                    throw new ErrorResponseException("No card on reader!", "errormessage.device.invalid.card.number");
                }
                else if (response.State == STATE_OK && expectedNumber != this.ReadSerialResponse(response.Content))
                {
                    throw new ErrorResponseException("Wrong card on reader!", "errormessage.device.invalid.card.number");
                }
                else if (response.State != STATE_OK)
                {
                    throw new ErrorResponseException($"Unable to verify card (state={response.State.ToHexString("0x")})", "errormessage.device.invalid.card.number");
                }
            }

            private Request CreateGetVersion()
            {
                return new Request(address, COMMAND_GET_VERSION);
            }

            /// <summary>
            /// The payload is the action as a big-endian ushort; RD_SNR gives 00 02 and a 6-byte
            /// frame.
            /// </summary>
            private Request CreateMultijobPoll(PollAction action)
            {
                var data = new List<byte>();
                data.AddRange(BigEndianConverter.GetBytes((ushort)action));

                return new Request(address, COMMAND_MULTIJOB_POLL, data.ToArray());
            }

            /// <summary>
            /// The payload is the action flags and the transponder address, both big-endian
            /// ushorts, followed by optional data for date reads and writes.
            /// </summary>
            private Request CreateAdvancedMultijobPoll(AdvancedPollAction action, ushort transponderAddress, byte[] data = null)
            {
                var command = new List<byte>();
                //Tag-Handling-Information
                command.AddRange(BigEndianConverter.GetBytes((ushort)action));
                //Transponder-Address
                command.AddRange(BigEndianConverter.GetBytes(transponderAddress));
                //Data (RD_DT/WR_DT)
                if (data != null && data.Length > 0)
                {
                    command.AddRange(data);
                }

                return new Request(address, COMMAND_ADVANCED_MULTIJOB_POLL, command.ToArray());
            }

            /// <summary>
            /// The result request of a multijob; it carries no payload.
            /// </summary>
            private Request CreateMultijobState()
            {
                return new Request(address, COMMAND_MULTIJOB_STATE);
            }

            /// <summary>
            /// Packs beeper in bits 4-5, red in bits 2-3 and green in bits 0-1; CreateOutput(1, 0,
            /// 0) gives 0x10.
            /// </summary>
            private static byte CreateOutput(byte beeper, byte red, byte green)
            {
                return (byte)(((beeper & 3) << 4) | ((red & 3) << 2) | (green & 3));
            }

            private Request CreateReadConfiguration(byte address)
            {
                return new Request(
                    this.address,
                    COMMAND_DUMP_EEPROM,
                    new[] { address });
            }

            /// <summary>
            /// The payload is the output and flash state bytes followed by two big-endian ushorts,
            /// 6 bytes in all.
            /// </summary>
            private Request CreateSetOutputs(byte outputState, byte flashState, ushort outputTime, ushort relayTime)
            {
                var data = new List<byte>();
                data.Add(outputState);
                data.Add(flashState);
                data.AddRange(BigEndianConverter.GetBytes(outputTime));
                data.AddRange(BigEndianConverter.GetBytes(relayTime));

                return new Request(address, COMMAND_SET_OUTPUTS, data.ToArray());
            }
        }

        /// <summary>
        /// Access to a transponder's locker data. ReadSegment returns key bytes, followed by date
        /// bytes when a date address is given; WriteDate writes a date block back.
        /// </summary>
        public interface IMegalockDevice
        {
            byte[] ReadSegment(Type type, byte keyAddress, byte? dateAddress);
            void WriteDate(byte address, byte[] data);
        }

        /// <summary>
        /// Locker segments stored on a transponder, read and written through IMegalockDevice.
        /// </summary>
        public static class Megalock
        {
            /// <summary>
            /// One locker segment: read-only key bytes exposed through the base class and an
            /// optional 15-byte date block behind DT. Both come from a single device read that
            /// happens on first access. Save writes back only the date block.
            /// </summary>
            public abstract class LockerSegment : BaseSegment
            {
                /// <summary>
                /// The read is wrapped in a Lazy, so nothing is fetched until data is first needed.
                /// LK and SK read KeyType in their constructors, so constructing them already reads
                /// the card.
                /// </summary>
                protected LockerSegment(Type type, IMegalockDevice device, byte keyAddress, Int32 keyLength, byte? dateAddress) :
                this(device, keyLength, dateAddress, new Lazy<byte[]>(() => device.ReadSegment(type, keyAddress, dateAddress)))
                {
                    
                }

                /// <summary>
                /// The key and date sources share one Lazy, so the device is read only once per
                /// segment object.
                /// </summary>
                private LockerSegment(IMegalockDevice device, Int32 keyLength, byte? dateAddress, Lazy<byte[]> data) :
                base(new KeyDataSource(new Lazy<byte[]>(() => data.Value.GetRange(0, keyLength))))
                {
                    // The date block is null when the reply holds no more than the key bytes.
                    // Otherwise it is the 15 bytes after the key, bytes 8-22 for an LK segment.
                    this.DT = new DateDataSource(device, dateAddress, new Lazy<byte[]>(() => data.Value.Length <= keyLength ? null : data.Value.GetRange(keyLength, 15)));
                }

                /// <summary>
                /// Date block layout: byte 0 holds enable bits (0 ValidFrom, 1 ValidTo, 2
                /// availabilities). Bytes 1-3 and 4-6 each hold a date as days since EPOCH plus
                /// quarter hours, byte 7 the weekday bits, and bytes 9-10 and 11-12 the start and
                /// end times in minutes.
                /// </summary>
                private DateDataSource DT { get; }

                /// <summary>
                /// The getter returns null when there is no date data or enable bit 2 is clear. The
                /// setter needs date data and throws otherwise; null or empty clears the enable bit
                /// without touching the stored slot.
                /// </summary>
                public List<DeviceAvailabilityDto> Availabilities
                {
                    get
                    {
                        if (this.DT.HasValue == false || this.IsDateEnabled(2) == false)
                        {
                            return null;
                        }

                        return this.ReadAvailabilities().ToList();
                    }
                    set
                    {
                        if (this.DT.HasValue == false)
                        {
                            throw new InvalidOperationException();
                        }

                        var hasValue = value != null && value.Any();
                        if (hasValue)
                        {
                            this.WriteAvailabilities(value);
                        }
                        this.SetDateEnabled(2, hasValue);
                    }
                }

                /// <summary>
                /// For example, 10 days and quarter-hour byte 34 give EPOCH plus 10 days and 8:30.
                /// </summary>
                public DateTime? ValidFrom
                {
                    get
                    {
                        if (this.DT.HasValue == false || this.IsDateEnabled(0) == false)
                        {
                            return null;
                        }

                        var days = BigEndianConverter.ToUInt16(this.DT.Read(1, 2), 0);
                        return EPOCH
                            .AddDays(days)
                            .AddMinutes(this.DT[3] * 15);
                    }
                    // Needs date data. Null only clears the enable bit; the stored bytes stay.
                    set
                    {
                        if (this.DT.HasValue == false)
                        {
                            throw new InvalidOperationException();
                        }

                        if (value != null)
                        {
                            this.WriteDate(1, value.Value);
                        }
                        this.SetDateEnabled(0, value != null);
                    }
                }

                /// <summary>
                /// Same encoding as ValidFrom, using bytes 4-6 and enable bit 1.
                /// </summary>
                public DateTime? ValidTo
                {
                    get
                    {
                        if (this.DT.HasValue == false || this.IsDateEnabled(1) == false)
                        {
                            return null;
                        }

                        var days = BigEndianConverter.ToUInt16(this.DT.Read(4, 2), 0);
                        return EPOCH
                            .AddDays(days)
                            .AddMinutes(this.DT[6] * 15);
                    }
                    set
                    {
                        if (this.DT.HasValue == false)
                        {
                            throw new InvalidOperationException();
                        }

                        if (value != null)
                        {
                            this.WriteDate(4, value.Value);
                        }
                        this.SetDateEnabled(1, value != null);
                    }
                }

                /// <summary>
                /// Only the date block is saved, because the key is read-only.
                /// </summary>
                public override void Save()
                {
                    this.DT.Save();
                }

                private bool IsDateEnabled(int index)
                {
                    return this.DT[0].IsBitSet(index);
                }

                private void SetDateEnabled(int index, bool value)
                {
                    this.DT[0] = BitExtensions.SetBit(this.DT[0], index, value);
                }

                /// <summary>
                /// Bits 1-7 of byte 7 map to DayOfWeek 0-6, so 0x3E yields Sunday to Thursday, all
                /// with the same start and end time.
                /// </summary>
                private IEnumerable<DeviceAvailabilityDto> ReadAvailabilities()
                {
                    var startTime = TimeSpan.FromMinutes(BigEndianConverter.ToUInt16(this.DT.Read(9, 2), 0));
                    var endTime = TimeSpan.FromMinutes(BigEndianConverter.ToUInt16(this.DT.Read(11, 2), 0));

                    var weekDays = this.DT[7];
                    for (var i = 1; i < 8; i++)
                    {
                        if (weekDays.IsBitSet(i))
                        {
                            yield return new DeviceAvailabilityDto
                            {
                                DayOfWeek = (DayOfWeek)(i - 1),
                                StartTime = startTime,
                                EndTime = endTime
                            };
                        }
                    }
                }

                /// <summary>
                /// The format holds one slot per weekday and one shared start and end time, so
                /// duplicate days or differing times throw, and days not listed are cleared.
                /// DayOfWeek d sets bit d + 1, so Monday sets bit 2, and 08:30 is stored as 510
                /// minutes. Callers pass a non-empty sequence.
                /// </summary>
                private void WriteAvailabilities(IEnumerable<DeviceAvailabilityDto> availabilities)
                {
                    if (availabilities.GroupBy(a => a.DayOfWeek).Any(group => group.Count() > 1))
                    {
                        throw new ArgumentException("Only a single time slot allowed per weekday!");
                    }

                    var startTime = availabilities.First().StartTime;
                    var endTime = availabilities.First().EndTime;

                    byte weekDays = 0;
                    if (availabilities.Any(a => a.StartTime != startTime))
                    {
                        throw new ArgumentException("All weekdays need to have the same start time!");
                    }
                    if (availabilities.Any(a => a.EndTime != endTime))
                    {
                        throw new ArgumentException("All weekdays need to have the same end time!");
                    }
                    availabilities.ForEach(a => weekDays = BitExtensions.SetBit(weekDays, (int)a.DayOfWeek + 1, true));

                    this.DT[7] = weekDays;
                    this.DT.Write(9, BigEndianConverter.GetBytes((ushort)startTime.TotalMinutes));
                    this.DT.Write(11, BigEndianConverter.GetBytes((ushort)endTime.TotalMinutes));
                }

                /// <summary>
                /// Whole days since EPOCH go into two bytes and the time of day into quarter hours,
                /// truncated; 14:47 is stored as 59 and reads back as 14:45.
                /// </summary>
                private void WriteDate(int address, DateTime value)
                {
                    this.DT.Write(address, BigEndianConverter.GetBytes((ushort)(value - EPOCH).TotalDays));
                    this.DT[address + 2] = (byte)(((value.Hour * 60 + value.Minute) / 15));
                }

                /// <summary>
                /// Reference point for all stored day counts.
                /// </summary>
                private static readonly DateTime EPOCH = new DateTime(2000, 1, 1);

                /// <summary>
                /// Source for the date block. HasValue needs both a date address and date bytes,
                /// and Save writes through the device only when the data changed and an address is
                /// known.
                /// </summary>
                private class DateDataSource : ArrayDataSource
                {
                    private readonly IMegalockDevice device;
                    private readonly byte? address;

                    public DateDataSource(IMegalockDevice device, byte? address, Lazy<byte[]> data) :
                    base(data)
                    {
                        this.device = device;
                        this.address = address;
                    }

                    public Boolean HasValue => this.address.HasValue && this.data.Value != null;

                    public override void Save()
                    {
                        if (this.IsDirty && this.address.HasValue)
                        {
                            this.device.WriteDate(this.address.Value, this.data.Value);
                        }
                    }
                }

                /// <summary>
                /// Source for the key: reads pass through, while writing a byte or saving throws.
                /// </summary>
                private class KeyDataSource : ArrayDataSource
                {
                    public KeyDataSource(Lazy<byte[]> data) :
                    base(data)
                    {

                    }

                    public override byte this[int index]
                    {
                        get
                        {
                            return base[index];
                        }
                        set
                        {
                            throw new InvalidOperationException("Key is read-only!");
                        }
                    }

                    public override void Save()
                    {
                        throw new InvalidOperationException("Key is read-only!");
                    }
                }
            }

            /// <summary>
            /// LK segment with an 8-byte key. Construction throws unless the key type in byte 1 is
            /// one of the three accepted user-key values. With verifyChecksum, properties first
            /// check a validity bit in byte 2 (bit CS_MLNO for the locker number, bit CS_LIBAT for
            /// lock and battery data) and throw when it is set.
            /// </summary>
            public class LK : LockerSegment
            {
                public const DeviceDataCarrierSegmentType Type = DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockL;

                private readonly Boolean verifyChecksum;

                private const byte CS_MLNO = 2;
                private const byte CS_LIBAT = 3;

                private const byte BATTERY_LEVEL_WARNING_THRESHOLD = 159;

                private const byte KEY_TYPE_MEGA_KEY_FREE = 255;
                private const byte KEY_TYPE_MEGA_KEY_FIXED = 254;
                private const byte KEY_TYPE_MEGA_KEY_MULTI = 253;

                public LK
                    (
                    IMegalockDevice device,
                    byte keyAddress,
                    byte? dateAddress,
                    Boolean verifyChecksum
                    ) :
                base(typeof(LK), device, keyAddress, 8, dateAddress)
                {
                    var type = this.KeyType;
                    if (type != KEY_TYPE_MEGA_KEY_FREE && type != KEY_TYPE_MEGA_KEY_FIXED && type != KEY_TYPE_MEGA_KEY_MULTI)
                    {
                        throw new InvalidOperationException("No user-key!");
                    }

                    this.verifyChecksum = verifyChecksum;
                } 

                /// <summary>
                /// A non-zero byte 6 is compared with the threshold, so 150 warns and 200 does not.
                /// When byte 6 is 0, the bits of byte 5 selected by mask 12 are shifted down by
                /// two, and any value from Warning upward warns.
                /// </summary>
                public Boolean BatteryWarning
                {
                    get
                    {
                        if (this.verifyChecksum && this.IsValid(CS_LIBAT) == false)
                        {
                            throw new Exception("Checksum is invalid!");
                        }

                        var detailedVoltage = this[6];
                        if (detailedVoltage == 0)
                        {
                            var flags = (BatteryFlags)(this[5].GetBits(12) >> 2);
                            return flags >= BatteryFlags.Warning;
                        }
                        else
                        {
                            return detailedVoltage <= BATTERY_LEVEL_WARNING_THRESHOLD;
                        }
                    }
                }

                private byte KeyType
                {
                    get
                    {
                        return this[1];
                    }
                }

                /// <summary>
                /// Bit 1 of byte 5 is the locked flag.
                /// </summary>
                public Boolean IsLocked
                {
                    get
                    {
                        if (this.verifyChecksum && this.IsValid(CS_LIBAT) == false)
                        {
                            throw new Exception("Checksum is invalid!");
                        }

                        return this[5].IsBitSet(1);
                    }
                }

                /// <summary>
                /// The locker number is big-endian bytes 2-3.
                /// </summary>
                public UInt16 LockerNumber
                {
                    get
                    {
                        if (this.verifyChecksum && this.IsValid(CS_MLNO) == false)
                        {
                            throw new Exception("Checksum is invalid!");
                        }

                        return BigEndianConverter.ToUInt16(this.Read(2, 2), 0);
                    }
                }

                /// <summary>
                /// Bit 0 of byte 5.
                /// </summary>
                public Boolean WasUsed
                {
                    get
                    {
                        if (this.verifyChecksum && this.IsValid(CS_LIBAT) == false)
                        {
                            throw new Exception("Checksum is invalid!");
                        }

                        return this[5].IsBitSet(0);
                    }
                }

                /// <summary>
                /// A clear bit means the checked data is valid.
                /// </summary>
                private Boolean IsValid(Int32 index)
                {
                    return this[2].GetBit(index) == 0;
                }

                private enum BatteryFlags : byte
                {
                    OK = 0,
                    Warning = 1,
                    Empty = 3
                }
            }
            
            /// <summary>
            /// SK segment with an 11-byte key; construction throws unless byte 1 holds key type
            /// 240. The locker number is big-endian bytes 6-7 and is read without a checksum check.
            /// </summary>
            public class SK : LockerSegment
            {
                public const DeviceDataCarrierSegmentType Type = DeviceDataCarrierSegmentType.LockerSegmentFeigMegalockS;

                private const byte KEY_TYPE_MEGA_KEY = 240;

                public SK
                (
                IMegalockDevice device,
                byte keyAddress,
                byte? dateAddress
                ) :
                base(typeof(SK), device, keyAddress, 11, dateAddress)
                {
                    if (this.KeyType != KEY_TYPE_MEGA_KEY)
                    {
                        throw new InvalidOperationException("No user-key!");
                    }
                }

                private byte KeyType
                {
                    get
                    {
                        return this[1];
                    }
                }

                public UInt16 LockerNumber
                {
                    get
                    {
                        return BigEndianConverter.ToUInt16(this.Read(6, 2), 0);
                    }
                }
            }
        }
    }
}
