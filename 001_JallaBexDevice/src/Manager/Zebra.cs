/*
 * Reads Zebra SE4720 and DS2208 scanners, which talk either in SSI packet mode or in CDC text
 * mode. Start probes with a FLUSH_QUEUE request and falls back to CDC when no reply arrives in
 * time. Process splits the inherited receive buffer into checksummed decoder packets or
 * frame-terminated text. Packets answer pending requests kept in a shared list, while text goes to
 * the model class's ProcessDecoded. ProcessDecoded strips the symbology prefix and raises either a
 * QR code event or a card-number event. Commands can only be sent in SSI mode, so device
 * information is read only there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using JallaBex.Device.API;
using JallaBex.Device.IO;

using JallaBex.Events;
using JallaBex.Support;
using log4net;

namespace JallaBex.Device.Manager
{
    public static class Zebra
    {
        /// <summary>
        /// Every identifier instance, searched in ProcessDecoded for the first whose Id is a prefix
        /// of the decoded text. Several entries share an Id (A, B, D, T, X, P01, P0A), but entries
        /// sharing one also share a CodeType, so whichever is found first gives the same prefix
        /// length and type.
        /// </summary>
        private static readonly List<CodeIdentifier> CodeIdentifiers = EnumUtils.GetValues<CodeIdentifier>().ToList();

        /// <summary>
        /// Symbology prefix that the decoder puts in front of barcode text, paired with the 1D or
        /// 2D kind that decides whether the text may be treated as a QR code.
        /// </summary>
        private class CodeIdentifier
        {
            public static readonly CodeIdentifier UPC = new CodeIdentifier("A", CodeType.Code1D);
            public static readonly CodeIdentifier EAN = new CodeIdentifier("A", CodeType.Code1D);
            public static readonly CodeIdentifier Code39 = new CodeIdentifier("B", CodeType.Code1D);
            public static readonly CodeIdentifier Code32 = new CodeIdentifier("B", CodeType.Code1D);
            public static readonly CodeIdentifier Codabar = new CodeIdentifier("C", CodeType.Code1D);
            public static readonly CodeIdentifier Code128 = new CodeIdentifier("D", CodeType.Code1D);
            public static readonly CodeIdentifier ISBT = new CodeIdentifier("D", CodeType.Code1D);
            public static readonly CodeIdentifier Code93 = new CodeIdentifier("E", CodeType.Code1D);
            public static readonly CodeIdentifier Interleaved = new CodeIdentifier("F", CodeType.Code1D);
            public static readonly CodeIdentifier Discrete = new CodeIdentifier("G", CodeType.Code1D);
            public static readonly CodeIdentifier Code11 = new CodeIdentifier("H", CodeType.Code1D);
            public static readonly CodeIdentifier MSI = new CodeIdentifier("J", CodeType.Code1D);
            public static readonly CodeIdentifier GS1 = new CodeIdentifier("K", CodeType.Code1D);
            public static readonly CodeIdentifier BooklandEAN = new CodeIdentifier("L", CodeType.Code1D);
            public static readonly CodeIdentifier TriopticCode39 = new CodeIdentifier("M", CodeType.Code1D);
            public static readonly CodeIdentifier CouponCode = new CodeIdentifier("N", CodeType.Code1D);
            public static readonly CodeIdentifier GS1DataBar = new CodeIdentifier("R", CodeType.Code1D);
            public static readonly CodeIdentifier Matrix = new CodeIdentifier("S", CodeType.Code1D);
            public static readonly CodeIdentifier UCCComposite = new CodeIdentifier("T", CodeType.Code1D);
            public static readonly CodeIdentifier TLC39 = new CodeIdentifier("T", CodeType.Code1D);
            public static readonly CodeIdentifier Chinese = new CodeIdentifier("U", CodeType.Code1D);
            public static readonly CodeIdentifier Korean = new CodeIdentifier("V", CodeType.Code1D);
            public static readonly CodeIdentifier ISSN = new CodeIdentifier("X", CodeType.Code2D);
            public static readonly CodeIdentifier PDF = new CodeIdentifier("X", CodeType.Code2D);
            public static readonly CodeIdentifier MacroPDF = new CodeIdentifier("X", CodeType.Code2D);
            public static readonly CodeIdentifier MicroPDF = new CodeIdentifier("X", CodeType.Code2D);
            public static readonly CodeIdentifier Aztec = new CodeIdentifier("z", CodeType.Code2D);
            public static readonly CodeIdentifier DataMatrix = new CodeIdentifier("P00", CodeType.Code2D);
            public static readonly CodeIdentifier QRCode = new CodeIdentifier("P01", CodeType.Code2D);
            public static readonly CodeIdentifier MicroQRCode = new CodeIdentifier("P01", CodeType.Code2D);
            public static readonly CodeIdentifier Maxicode = new CodeIdentifier("P02", CodeType.Code2D);
            public static readonly CodeIdentifier USPostnet = new CodeIdentifier("P03", CodeType.Code2D);
            public static readonly CodeIdentifier USPlanet = new CodeIdentifier("P04", CodeType.Code2D);
            public static readonly CodeIdentifier JapanPostal = new CodeIdentifier("P05", CodeType.Code2D);
            public static readonly CodeIdentifier UKPostal = new CodeIdentifier("P06", CodeType.Code2D);
            public static readonly CodeIdentifier NetherlandsKIXCode = new CodeIdentifier("P08", CodeType.Code2D);
            public static readonly CodeIdentifier AustraliaPost = new CodeIdentifier("P09", CodeType.Code2D);
            public static readonly CodeIdentifier USPS4CB = new CodeIdentifier("P0A", CodeType.Code2D);
            public static readonly CodeIdentifier OneCode = new CodeIdentifier("P0A", CodeType.Code2D);
            public static readonly CodeIdentifier IntelligentMail = new CodeIdentifier("P0A", CodeType.Code2D);
            public static readonly CodeIdentifier UPUFICSPostal = new CodeIdentifier("P0B", CodeType.Code2D);
            public static readonly CodeIdentifier Mailmark = new CodeIdentifier("P0C", CodeType.Code2D);
            public static readonly CodeIdentifier GS1DataMatrix = new CodeIdentifier("P0G", CodeType.Code2D);
            public static readonly CodeIdentifier HanXin = new CodeIdentifier("P0H", CodeType.Code2D);
            public static readonly CodeIdentifier GS1QR = new CodeIdentifier("P0Q", CodeType.Code2D);
            public static readonly CodeIdentifier SignatureCapture = new CodeIdentifier("P0X", CodeType.Code2D);

            private CodeIdentifier(String id, CodeType type)
            {
                Id = id;
                Type = type;
            }

            public String Id { get; }

            public CodeType Type { get; }
        }

        /// <summary>
        /// Only Code2D text is checked against QrcodeFormat in ProcessDecoded; Code1D text goes
        /// straight to the number test.
        /// </summary>
        private enum CodeType
        {
            Code1D=0,
            Code2D=1
        }

        /// <summary>
        /// SE4720 model; it differs from DS2208 only in the device information string.
        /// </summary>
        public class SE4720 : SSI
        {
            public SE4720(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, String name, int requestTimeout, Boolean leadingZeros) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros) { }

            protected override void InitializeDeviceInformation()
            {
                // Reading the revision needs a command, and Send throws InvalidOperationException
                // outside SSI mode, so in CDC mode the device information is left as it is.
                if (mode != Mode.SSI)
                {
                    return;
                }

                var revision = GetSoftwareRevision();

                UpdateDeviceInformation($"Zebra SE4720 (Software Rev. {revision})");
            }

            /// <summary>
            /// Handles one text frame: it finds the prefix, strips it, then classifies the rest.
            /// Example with leadingZeros off: "D00123" matches Code128's "D" and leaves "00123",
            /// which parses and raises card number "123". With leadingZeros on, it raises "00123".
            /// </summary>
            protected override void ProcessDecoded(String decoded, Byte[] content)
            {
                var codeId = CodeIdentifiers.FirstOrDefault(t => decoded.StartsWith(t.Id));
                if (codeId == null)
                {
                    // Text with no known prefix is rejected; the exception reaches HandleException
                    // in Process and ends that call's loop.
                    throw new Exception("Invalid code identifier!");
                }

                // Remove identifer prefix added by decoder
                decoded = decoded.Remove(0, codeId.Id.Length);

                // Only 2D symbologies may become QR codes here, and only when IsQrcode accepts the
                // text for the configured QrcodeFormat; 2D text that fails this test falls through
                // to the number test.
                if (codeId.Type == CodeType.Code2D && CardTypeExtensions.IsQrcode(decoded, QrcodeFormat))
                {
                    OnQrcodeDetected(decoded);
                }
                else if (BigInteger.TryParse(decoded, out BigInteger number))
                {
                    // BigInteger accepts numbers of any length; without leadingZeros the parsed
                    // value is written out again, which drops leading zeros.
                    var cardNumber = leadingZeros ? decoded : number.ToString();
                    OnCardNumberDetected(cardNumber);
                }
                else
                {
                    // Process already logs the raw frame when verbose logging is on, so the frame
                    // is only dumped here otherwise, which avoids a duplicate.
                    if (!logger.IsVerboseEnabled())
                    {
                        logger.Warn("<< " + content.ToHexString(String.Empty));
                    }

                    // Text that is neither an accepted 2D QR code nor a number, such as 1D
                    // alphanumeric data, is still reported as a QR code after the warning.
                    logger.Warn("Unhandled barcode format!");

                    // assume qrcode
                    OnQrcodeDetected(decoded);
                }
            }
        }

        /// <summary>
        /// DS2208 model; its decoding is the same as SE4720's, and only the device information
        /// string differs.
        /// </summary>
        public class DS2208 : SSI
        {
            public DS2208(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, String name, int requestTimeout, Boolean leadingZeros) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros) { }

            protected override void InitializeDeviceInformation()
            {
                if (mode != Mode.SSI)
                {
                    return;
                }

                var revision = GetSoftwareRevision();

                UpdateDeviceInformation($"Zebra DS2208 (Software Rev. {revision})");
            }

            /// <summary>
            /// Same handling as SE4720.ProcessDecoded.
            /// </summary>
            protected override void ProcessDecoded(String decoded, Byte[] content)
            {
                var codeId = CodeIdentifiers.FirstOrDefault(t => decoded.StartsWith(t.Id));
                if (codeId == null)
                {
                    throw new Exception("Invalid code identifier!");
                }

                // Remove identifer prefix added by decoder
                decoded = decoded.Remove(0, codeId.Id.Length);

                if (codeId.Type == CodeType.Code2D && CardTypeExtensions.IsQrcode(decoded, QrcodeFormat))
                {
                    OnQrcodeDetected(decoded);
                }
                else if (BigInteger.TryParse(decoded, out BigInteger number))
                {
                    var cardNumber = leadingZeros ? decoded : number.ToString();
                    OnCardNumberDetected(cardNumber);
                }
                else
                {
                    if (!logger.IsVerboseEnabled())
                    {
                        logger.Warn("<< " + content.ToHexString(String.Empty));
                    }

                    logger.Warn("Unhandled barcode format!");

                    // assume qrcode
                    OnQrcodeDetected(decoded);
                }
            }
        }

        /// <summary>
        /// SSI protocol base: packet framing, checksums, request/reply matching and the SSI/CDC
        /// probe. Subclasses only supply ProcessDecoded and the device information.
        /// </summary>
        public abstract class SSI : CardNumberDevice
        {
            protected SSI(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, String name, int requestTimeout, Boolean leadingZeros) : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros) { }

            private static readonly Encoding encoding = Encoding.ASCII;
            /// <summary>
            /// Splits a revision reply into revision, a board type of N or F, and engine code,
            /// separated by single spaces. The greedy groups put any extra spaces into Revision, so
            /// "R1 X N E2" yields "R1 X".
            /// </summary>
            private static readonly Regex PATTERN_REVISION = new Regex(@"^(?<Revision>.*) (?<BoardType>[NF]) (?<EngineCode>.*)$", RegexOptions.Compiled);
            /// <summary>
            /// Terminator for text frames: "\r" after a successful SSI probe in Start, "\r\n" in
            /// CDC mode.
            /// </summary>
            private String FRAME_END = "\r\n";

            /// <summary>
            /// Requests sent through Send(Request) that still wait for a reply. Process matches
            /// incoming packets against this list via FindRequest, locking it as Send and the
            /// WaitFailed handler do.
            /// </summary>
            private readonly List<Request> listRequests = new List<Request>();

            /// <summary>
            /// Length byte, opcode, source and status; a packet is this long at minimum, plus the
            /// two checksum bytes.
            /// </summary>
            private const int HEADER_SIZE = 4;

            /// <summary>
            /// Source byte put in every request's header. Incoming bytes with SOURCE_DECODER at
            /// offset 2 are the first sign of a decoder packet in Process.
            /// </summary>
            private const byte SOURCE_HOST = (byte) 0x04;
            private const byte SOURCE_DECODER = (byte) 0x00;

            // Status Codes
            private const byte NAK_RESEND = (byte)0x01;
            /// <summary>
            /// Cause bytes sent as the single data byte of CMD_NAK: Process uses NAK_RESEND on
            /// checksum failure and NAK_BAD_CONTEXT when a packet cannot be handled.
            /// </summary>
            private const byte NAK_BAD_CONTEXT = (byte)0x02;
            private const byte NAK_DENIED = (byte)0x06;
            private const byte NAK_CANCEL = (byte)0x0A;

            /// <summary>
            /// All Command instances; Process uses those whose type includes Decoder to recognise a
            /// packet start.
            /// </summary>
            private static readonly List<Command> Commands = EnumUtils.GetValues<Command>().ToList();

            /// <summary>
            /// Pairs each opcode with the direction it may travel; Both covers CMD_ACK, CMD_NAK and
            /// PARAM_SEND.
            /// </summary>
            protected sealed class Command
            {
                public static readonly Command AIM_OFF = new Command(Opcode.AIM_OFF, CommandType.Host);
                public static readonly Command AIM_ON = new Command(Opcode.AIM_ON, CommandType.Host);
                public static readonly Command BATCH_DATA = new Command(Opcode.BATCH_DATA, CommandType.Decoder);
                public static readonly Command BATCH_REQUEST = new Command(Opcode.BATCH_REQUEST, CommandType.Host);
                public static readonly Command BEEP = new Command(Opcode.BEEP, CommandType.Host);
                public static readonly Command CAPABILITIES_REPLY = new Command(Opcode.CAPABILITIES_REPLY, CommandType.Decoder);
                public static readonly Command CAPABILITIES_REQUEST = new Command(Opcode.CAPABILITIES_REQUEST, CommandType.Host);
                public static readonly Command CMD_ACK = new Command(Opcode.CMD_ACK, CommandType.Both);
                public static readonly Command CMD_NAK = new Command(Opcode.CMD_NAK, CommandType.Both);
                public static readonly Command DECODE_DATA = new Command(Opcode.DECODE_DATA, CommandType.Decoder);
                public static readonly Command DECODE_START = new Command(Opcode.DECODE_START, CommandType.Host);
                public static readonly Command DECODE_STOP = new Command(Opcode.DECODE_STOP, CommandType.Host);
                public static readonly Command EVENT = new Command(Opcode.EVENT, CommandType.Decoder);
                public static readonly Command FLUSH_QUEUE = new Command(Opcode.FLUSH_QUEUE, CommandType.Host);
                public static readonly Command IMAGE_DATA = new Command(Opcode.IMAGE_DATA, CommandType.Decoder);
                public static readonly Command LED_OFF = new Command(Opcode.LED_OFF, CommandType.Host);
                public static readonly Command LED_ON = new Command(Opcode.LED_ON, CommandType.Host);
                public static readonly Command PARAM_DEFAULTS = new Command(Opcode.PARAM_DEFAULTS, CommandType.Host);
                public static readonly Command PARAM_REQUEST = new Command(Opcode.PARAM_REQUEST, CommandType.Host);
                public static readonly Command PARAM_SEND = new Command(Opcode.PARAM_SEND, CommandType.Both);
                public static readonly Command REVISION_REPLY = new Command(Opcode.REVISION_REPLY, CommandType.Decoder);
                public static readonly Command REVISION_REQUEST = new Command(Opcode.REVISION_REQUEST, CommandType.Host);
                public static readonly Command SCAN_DISABLE = new Command(Opcode.SCAN_DISABLE, CommandType.Host);
                public static readonly Command SCAN_ENABLE = new Command(Opcode.SCAN_ENABLE, CommandType.Host);
                public static readonly Command SLEEP = new Command(Opcode.SLEEP, CommandType.Host);
                public static readonly Command VIDEO_DATA = new Command(Opcode.VIDEO_DATA, CommandType.Decoder);

                private Command(Opcode opcode, CommandType type)
                {
                    Opcode = opcode;
                    Type = type;
                }

                public Opcode Opcode { get; }

                public CommandType Type { get; }
            }

            /// <summary>
            /// Flags, so that Both tests true for Host and for Decoder under a bitwise and.
            /// </summary>
            [Flags]
            protected enum CommandType
            {
                Host = 1,
                Decoder = 2,
                Both = Host | Decoder
            }

            /// <summary>
            /// Outgoing host packet with status 0, plus a handle the caller waits on until Process
            /// sets the matching reply.
            /// </summary>
            protected class Request : Packet
            {
                public readonly ResultWaitHandle<Packet> Handle = new ResultWaitHandle<Packet>();

                public Request(Command command) : this(command, null) { }

                public Request(Command command, Byte[] content) : base(command.Opcode, SOURCE_HOST, 0x00, content) { }

                /// <summary>
                /// Frame layout: length, opcode, source, status, data, then a 16-bit checksum. The
                /// length byte counts itself, the header and the data but not the checksum. The
                /// checked cast throws OverflowException once data exceeds 251 bytes. Example:
                /// CMD_ACK gives 04 D0 04 00, with byte sum 216 and checksum 0xFF28.
                /// </summary>
                public Byte[] ToByteArray()
                {
                    var buffer = new List<Byte>
                    {
                        (Byte)Opcode,
                        Source,
                        Status
                    };

                    if (Data != null && Data.Length > 0)
                    {
                        buffer.AddRange(Data);
                    }

                    // The count plus one for the length byte itself, which is inserted at index 0
                    // next.
                    var length = checked((Byte)(buffer.Count + 1));
                    buffer.Insert(0, length);

                    // Computed over all bytes so far, that is the whole frame except the checksum,
                    // matching the check in Process.
                    var checksum = CalculateChecksum(buffer, length);
                    buffer.AddRange(BigEndianConverter.GetBytes(checksum));

                    return buffer.ToArray();
                }

                public Packet WaitForResult() => Handle.WaitForResult();
                public Packet WaitForResult(Int32 timeout) => Handle.WaitForResult(timeout);

                /// <summary>
                /// Returns the reply, which may be an ACK or the specific reply packet, but turns a
                /// NAK into an exception carrying its reason byte.
                /// </summary>
                public Packet WaitForSuccess()
                {
                    var result = WaitForResult();
                    if (result.Opcode == Opcode.CMD_NAK)
                    {
                        throw new Exception($"Command rejected! (reason=0x{result.Data.Single():X2})");
                    }

                    return result;
                }

                public Packet WaitForSuccess(Int32 timeout)
                {
                    var result = WaitForResult(timeout);
                    if (result.Opcode == Opcode.CMD_NAK)
                    {
                        throw new Exception($"Command rejected! (reason=0x{result.Data.Single():X2})");
                    }

                    return result;
                }
            }

            /// <summary>
            /// SSI exchanges checksummed packets and allows commands; in CDC mode only terminated
            /// text is received, and Send refuses to write.
            /// </summary>
            protected enum Mode
            {
                CDC,
                SSI
            }

            protected Mode mode = Mode.SSI;

            protected enum Opcode : byte
            {
                REVISION_REQUEST = 0xA3,
                REVISION_REPLY = 0xA4,

                IMAGE_DATA = 0xB1,

                VIDEO_DATA = 0xB4,

                AIM_OFF = 0xC4,
                AIM_ON = 0xC5,

                PARAM_SEND = 0xC6,
                PARAM_REQUEST = 0xC7,
                PARAM_DEFAULTS = 0xC8,

                CMD_ACK = 0xD0,
                CMD_NAK = 0xD1,

                FLUSH_QUEUE = 0xD2,

                CAPABILITIES_REQUEST = 0xD3,
                CAPABILITIES_REPLY = 0xD4,

                BATCH_REQUEST = 0xD5,
                BATCH_DATA = 0xD6,

                DECODE_START = 0xE4,
                DECODE_STOP = 0xE5,

                BEEP = 0xE6,

                LED_ON = 0xE7,
                LED_OFF = 0xE8,

                SCAN_ENABLE = 0xE9,
                SCAN_DISABLE = 0xEA,
                SLEEP = 0xEB,

                DECODE_DATA = 0xF3,

                EVENT = 0xF6
            }

            /// <summary>
            /// A parsed frame or an outgoing request; Data excludes the header and checksum and is
            /// null when there is none.
            /// </summary>
            protected class Packet
            {
                public readonly Opcode Opcode;
                public readonly Byte Source;
                public readonly Byte Status;
                public readonly Byte[] Data;

                protected Packet(Opcode opcode, Byte source, Byte status, Byte[] data)
                {
                    Opcode = opcode;
                    Source = source;
                    Status = status;
                    Data = data;
                }

                /// <summary>
                /// Status bit 1 marks a continuation and bit 0 a retransmission; Request always
                /// sets status 0, so both are false on outgoing packets.
                /// </summary>
                public Boolean IsContinuation => ((Status >> 0x01) & 0x01) != 0x00;
                public Boolean IsRetransmit => ((Status >> 0x00) & 0x01) != 0x00;

                /// <summary>
                /// Expects a frame that already passed the length and checksum checks in Process.
                /// Data is response[0] minus 4 bytes, taken from offset 4, so the checksum is left
                /// out: a length byte of 6 gives two data bytes, at offsets 4 and 5.
                /// </summary>
                public static Packet Parse(Byte[] response)
                {
                    var opcode = response[0x01];
                    var source = response[0x02];
                    var status = response[0x03];

                    var length = response[0x00] - HEADER_SIZE;
                    Byte[] data = length > 0
                        ? response.Skip(HEADER_SIZE).Take(length).ToArray()
                        : null;

                    return new Packet((Opcode)opcode, source, status, data);
                }
            }

            protected abstract void ProcessDecoded(String decoded, Byte[] content);

            /// <summary>
            /// Probes the device: if FLUSH_QUEUE gets any reply within the client read timeout, the
            /// device speaks SSI; a TimeoutException switches to CDC.
            /// </summary>
            protected override void Start(Boolean reconnect)
            {
                try
                {
                    // The mode is reset first, because on a reconnect after a CDC fallback Send
                    // would otherwise throw InvalidOperationException instead of probing.
                    mode = Mode.SSI;
                    Send(new Request(Command.FLUSH_QUEUE)).WaitForResult(client.ReadTimeout);

                    // change frame end
                    FRAME_END = "\r";
                }
                catch (TimeoutException)
                {
                    logger.Verbose("Probe failed, assuming CDC mode!");
                    // Drops the unanswered probe so that a later packet cannot be matched to it.
                    listRequests.Clear();
                    FRAME_END = "\r\n";

                    // assume CDC mode
                    mode = Mode.CDC;
                }
            }

            /// <summary>
            /// Consumes complete frames from the front of the inherited buffer until an incomplete
            /// one remains, which stays for the next call. Each frame is either an SSI packet,
            /// recognised by its header, or text up to FRAME_END.
            /// </summary>
            protected override void Process()
            {
                try
                {

                    while (buffer.Count > 0)
                    {
                        // A decoder packet needs at least a full header, SOURCE_DECODER at offset
                        // 2 and, at offset 1, an opcode that a decoder may send. Anything else is
                        // read as text.
                        var hasDecoderPacketStart = buffer.Count >= HEADER_SIZE && buffer[0x02] == SOURCE_DECODER && Commands.Any(command => (command.Type & CommandType.Decoder) != 0 && (Byte)command.Opcode == buffer[0x01]);

                        // variable length packet available?
                        String decoded = null;

                        Int32 length;
                        if (hasDecoderPacketStart)
                        {
                            // The length byte plus the two checksum bytes it does not count; for
                            // example, a length byte of 4 needs 6 buffered bytes.
                            length = buffer[0] + sizeof(UInt16);
                            if (buffer.Count < length)
                            {
                                // not enough data received
                                break;
                            }
                        }
                        else
                        {
                            // wait until frame end received
                            Int32 index;
                            // IndexOf also fills decoded, which is handed to ProcessDecoded.
                            if ((index = buffer.IndexOf(FRAME_END, encoding, out decoded, false)) == -1)
                            {
                                // not enough data received
                                break;
                            }

                            // The terminator is consumed together with the text.
                            length = index + FRAME_END.Length;
                        }

                        var response = buffer.GetRange(0, length).ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + response.ToHexString(String.Empty));
                        }

                        // remove from buffer before processing!
                        buffer.RemoveRange(0, length);

                        // The frame was removed from the buffer before this point, so a throw
                        // below discards it rather than leaving it to be parsed again on the next
                        // call.
                        if (hasDecoderPacketStart)
                        {
                            // validate checksum
                            var checksumExpected = CalculateChecksum(response, response.Length - sizeof(UInt16));
                            // A valid frame's checksum is the two's complement of its byte sum, so
                            // it is compared with a recomputation over everything before the last
                            // two bytes.
                            var checksumActual = BigEndianConverter.ToUInt16(response, response.Length - sizeof(UInt16));
                            if (checksumExpected != checksumActual)
                            {
                                if (!logger.IsVerboseEnabled())
                                {
                                    logger.Warn("<< " + response.ToHexString(String.Empty));
                                }

                                // send negative acknowledgment
                                SendNegativeAcknowledgment(NAK_RESEND);

                                // The throw ends this call; later frames stay buffered for the
                                // next Process call.
                                throw new Exception("Checksum verification failed!");
                            }

                            try
                            {
                                var packet = Packet.Parse(response);

                                Request request;
                                // Matching and removal happen under one lock, so a reply is handed
                                // to one request only.
                                lock (listRequests)
                                {
                                    request = FindRequest(packet);
                                    if (request != null)
                                    {
                                        listRequests.Remove(request);
                                    }
                                }

                                // A reply is handed to its waiter and is not acknowledged.
                                if (request != null)
                                {
                                    request.Handle.Set(packet);
                                    continue;
                                }

                                // Packets that answer no pending request go to ProcessEvent and
                                // are acknowledged only after it returns. An exception from
                                // parsing or from ProcessEvent sends NAK_BAD_CONTEXT and is
                                // rethrown to the outer handler.
                                ProcessEvent(packet);

                                // send acknowledgment
                                SendAcknowledgment();
                            }
                            catch
                            {
                                // send negative acknowledgment
                                SendNegativeAcknowledgment(NAK_BAD_CONTEXT);

                                throw;
                            }
                        }
                        else
                        {
                            // Text frames need no acknowledgment.
                            ProcessDecoded(decoded, response);
                            continue;
                        }
                    }

                }
                catch (Exception e)
                {
                    HandleException("Error processing message!", e);
                }
            }

            private void ProcessEvent(Packet packet)
            {
                throw new NotImplementedException("Unhandled opcode: " + packet.Opcode);
            }

            /// <summary>
            /// Only the raw write; it registers no reply, so ACK and NAK frames sent through it are
            /// never waited on.
            /// </summary>
            private void Send(Byte[] buffer)
            {
                if (mode != Mode.SSI)
                {
                    throw new InvalidOperationException($"Unable to send commands! (mode={mode})");
                }

                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose(">> " + buffer.ToHexString(String.Empty));
                }

                // write buffer
                client.Write(buffer);
            }

            protected void SendAcknowledgment()
            {
                var request = new Request(Command.CMD_ACK);

                Send(request.ToByteArray());
            }

            /// <summary>
            /// The cause travels as the single data byte; for example, NAK_RESEND gives data { 0x01
            /// }.
            /// </summary>
            protected void SendNegativeAcknowledgment(Byte cause)
            {
                var request = new Request(Command.CMD_NAK, new[] { cause });

                Send(request.ToByteArray());
            }

            /// <summary>
            /// Registers the request before writing, so that a reply arriving at once is still
            /// found by Process. The WaitFailed handler and the catch remove it again when waiting
            /// fails or the write throws. The caller waits on the returned request.
            /// </summary>
            protected Request Send(Request request)
            {
                try
                {
                    lock (listRequests)
                    {
                        listRequests.Add(request);

                    }

                    request.Handle.WaitFailed += () =>
                    {
                        lock (listRequests)
                        {
                            listRequests.Remove(request);
                        }
                    };

                    Send(request.ToByteArray());

                    return request;
                }
                catch
                {
                    lock (listRequests)
                    {
                        listRequests.Remove(request);
                    }

                    throw;
                }
            }

            /// <summary>
            /// Sums the first length bytes in 16 bits, wrapping on overflow, and returns the two's
            /// complement, so the sum plus the checksum is 0 modulo 65536. Example: bytes summing
            /// to 216 give 0xFF28.
            /// </summary>
            private static UInt16 CalculateChecksum(IList<Byte> buffer, Int32 length)
            {
                UInt16 sum = 0;

                for (var i = 0; i < length; i++)
                {
                    sum = (UInt16)(sum + buffer[i]);
                }

                return (UInt16)((~sum + 0x0001) & 0xFFFF);
            }

            /// <summary>
            /// Called under the listRequests lock. Each reply opcode is paired with the request
            /// type it answers, taking the oldest such request. ACK and NAK go to the oldest
            /// pending request of any kind, and other opcodes return null.
            /// </summary>
            private Request FindRequest(Packet packet)
            {
                switch (packet.Opcode)
                {
                    case Opcode.REVISION_REPLY:
                        return listRequests.FirstOrDefault(r => r.Opcode == Opcode.REVISION_REQUEST);
                    case Opcode.PARAM_SEND:
                        return listRequests.FirstOrDefault(r => r.Opcode == Opcode.PARAM_REQUEST);
                    case Opcode.CAPABILITIES_REPLY:
                        return listRequests.FirstOrDefault(r => r.Opcode == Opcode.CAPABILITIES_REQUEST);
                    case Opcode.BATCH_DATA:
                        return listRequests.FirstOrDefault(r => r.Opcode == Opcode.BATCH_REQUEST);
                    case Opcode.CMD_ACK:
                    case Opcode.CMD_NAK:
                        return listRequests.FirstOrDefault();
                }

                return null;
            }

            /// <summary>
            /// Waits up to the client read timeout for REVISION_REPLY, or fails on a NAK, then
            /// reads the reply data as ASCII.
            /// </summary>
            protected String GetSoftwareRevision()
            {
                var response = Send(new Request(Command.REVISION_REQUEST))
                    .WaitForSuccess(client.ReadTimeout);

                var input = encoding.GetString(response.Data);

                var match = PATTERN_REVISION.Match(input);
                // Replies without the board-type layout fall back to their first space-separated
                // word.
                if (!match.Success)
                {
                    return input.Split(new[] {' '}).First();
                }

                return match.Groups["Revision"].Value.Trim();
            }

        }

    }
}
