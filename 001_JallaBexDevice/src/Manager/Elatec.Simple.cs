/*
 * Drives a reader over a request and reply protocol: a polling loop asks the reader to search for
 * a transponder, reports each newly seen card number and signals the verdict with LEDs and an
 * optional beep. Every request goes through SendAndWait, which encodes a Packet as hex text or as
 * a length-prefixed binary frame, optionally adds a CRC, stores it in lastCommand and blocks until
 * the receive side completes its handle. Process splits the inherited buffer into frames, checks
 * the CRC and hands each payload to lastCommand; SendAndProcess then checks the leading error
 * byte. semaphorePolling keeps a poll cycle and Close from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;

using log4net;
using log4net.Core;

namespace JallaBex.Device.Manager
{
    public static partial class Elatec
    {
        /// <summary>
        /// Serialized as the text given in each EnumMember value.
        /// </summary>
        public enum Protocol
        {
            [EnumMember(Value = "Standard")]
            Standard,

            [EnumMember(Value = "Simple")]
            Simple,
        }

        public class Simple : CardNumberPollingDevice
        {
            #region Nested Types

            /// <summary>
            /// Wire encoding fixed at construction: ASCII sends each frame as hex text ended by
            /// FRAME_END, Binary sends raw bytes behind a two-byte length.
            /// </summary>
            public enum Format
            {
                [EnumMember(Value = "ASCII")]
                ASCII,

                [EnumMember(Value = "Binary")]
                Binary,
            }

            /// <summary>
            /// One request: the command code, optional parameter bytes and the handle that the
            /// receive side completes with the reply payload.
            /// </summary>
            private sealed class Packet
            {
                #region Constructors

                public Packet(ushort command)
                {
                    Command = command;
                    Data = null;
                }

                public Packet(ushort command, byte[] data)
                {
                    Command = command;
                    Data = data;
                }

                #endregion

                #region Properties

                public readonly ushort Command;
                public readonly byte[] Data;
                /// <summary>
                /// Created per packet, so each request waits on its own handle and a reply can only
                /// complete the packet held in lastCommand at that moment.
                /// </summary>
                public readonly ResultWaitHandle<byte[]> Handle = new ResultWaitHandle<byte[]>();

                #endregion
            }

            #endregion

            #region Nested Types

            /// <summary>
            /// Bit flags sent as a single parameter byte, so several LEDs can be addressed at once;
            /// All combines the three.
            /// </summary>
            [Flags]
            private enum Color : byte   // dokuID=41
            {
                Red     = 0b_0000_0001,
                Green   = 0b_0000_0010,
                Yellow  = 0b_0000_0100,

                All     = 0b_0000_0111,
            }

            #endregion

            #region Constants

            // crc
            private const ushort CRC_PRESET = 0xFFFF;
            /// <summary>
            /// Bit-reversed form of the CCITT polynomial 0x1021, used together with CRC_PRESET by
            /// CalculateChecksum.
            /// </summary>
            private const ushort CRC_POLYNOM = 0x8408;

            // ascii only
            private const string FRAME_END = "\r";

            /// <summary>
            /// Command codes go on the wire as two bytes, high byte first; see SendAndWait.
            /// </summary>
            private const ushort COMMAND_GET_VERSION_STRING = 0x0004;	// dokuID=30
            private const ushort COMMAND_SEARCHTAG = 0x0500;			// dokuID=32
            private const ushort COMMAND_LED_BLINK = 0x0414;			// dokuID=44
            private const ushort COMMAND_LED_OFF = 0x0412;				// dokuID=42
            private const ushort COMMAND_LED_ON = 0x0411;				// dokuID=41
            private const ushort COMMAND_BEEP = 0x0407;					// dokuID=37

            /// <summary>
            /// First byte of every reply; SendAndProcess turns each value other than ERROR_NONE
            /// into an exception naming the command.
            /// </summary>
            private const byte ERROR_NONE = 0x00;
            private const byte ERROR_UNKNOWN_FUNCTION = 0x01;       // Command unknown
            private const byte ERROR_MISSING_PARAMETER = 0x02;      // Required parameter missing
            private const byte ERROR_UNUSED_PARAMETERS = 0x03;      // Unused parameter behind command
            private const byte ERROR_INVALID_FUNCTION = 0x04;       // Input field invalid (e.g channel)
            private const byte ERROR_PARSER = 0x05;                 // Command interpreter adjust error

            #endregion

            #region Static Fields

            private static readonly Encoding encoding = Encoding.ASCII;

            #endregion

            #region Fields

            /// <summary>
            /// Request awaiting a reply; set by SendAndWait before writing and taken and cleared by
            /// Process(byte[]) when a frame arrives. While it is null an arriving frame has no
            /// receiver and is dropped.
            /// </summary>
            private Packet lastCommand;
            /// <summary>
            /// Payload length of the binary frame at the head of the buffer, or -1 while fewer than
            /// two bytes are there; kept between Process calls because a frame can arrive in
            /// pieces.
            /// </summary>
            private int contentSize = -1;
            /// <summary>
            /// Last card reported; a card held on the reader is reported only once, until a search
            /// finds no transponder and this is reset to null.
            /// </summary>
            private string lastNumber;

            private readonly Format format;
            private readonly bool hasChecksum;
            private readonly bool shouldBeep;

            /// <summary>
            /// Lets only one poll cycle or Close use the connection at a time, so the status LED
            /// cannot be switched off and the client closed in the middle of a search and its LED
            /// sequence.
            /// </summary>
            private readonly SemaphoreSlim semaphorePolling = new SemaphoreSlim(1, 1);

            /// <summary>
            /// Colour lit while idle; SetOutputs switches it off for the verdict and back on
            /// afterwards.
            /// </summary>
            private readonly Color statusLED;

            #endregion

            #region Constructors

            /// <summary>
            /// leadingZeros is passed to the base class and read back as the inherited field when a
            /// UID is converted.
            /// </summary>
            public Simple(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, Format format, bool hasChecksum, bool shouldBeep, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, 250, false, leadingZeros)
            {
                this.format = format;
                this.hasChecksum = hasChecksum;
                this.shouldBeep = shouldBeep;

                statusLED = Color.Green;
            }

            #endregion

            #region	Methods
            #region	Internal

            protected override void Start(bool reconnect)
            {
                // start before first command
                base.Start(reconnect);

                // switch on status led
                SendAndWait(CreateLedOn(statusLED));

                // determine device information
                try
                {
                    // The version reply, after its error byte, holds a length byte followed by
                    // that many ASCII characters; e.g. content 03 41 42 43 gives the device name
                    // "Elatec ABC".
                    SendAndProcess(CreateGetVersionString(), delegate (ushort command, byte[] content)
                    {
                        var length = content[0];
                        var sz = encoding.GetString(content, 1, length);

                        UpdateDeviceInformation($"Elatec {sz}");
                    });
                }
                catch (Exception ex)
                {
                    // A failed version query only logs a warning; polling still starts.
                    HandleException(Level.Warn, "Error determining device information!", ex);
                }

                // start polling
                StartPolling().ContinueWith(t =>
                {
                    // Runs once the polling task has ended, however it ended.
                    ShutdownPolling(t);
                });
            }

            protected override void Close(bool reconnect)
            {
                try
                {
                    // Waits for a running poll cycle, including any LED sequence, to finish before
                    // switching off and closing.
                    semaphorePolling.Wait();

                    // switch off status led if connected
                    if (client.IsConnected)
                    {
                        SendAndWait(CreateLedOff(statusLED));
                    }

                    base.Close(reconnect);
                }
                finally
                {
                    semaphorePolling.Release();
                }
            }

            /// <summary>
            /// If the token is cancelled while waiting, the wait throws before the try is entered,
            /// so a semaphore that was never taken is not released.
            /// </summary>
            protected override void Poll(CancellationToken cancellationToken)
            {
                // wait for external request
                semaphorePolling.Wait(cancellationToken);

                try
                {
                    // The search reply goes through ProcessResponse to ProcessSearchTagResponse,
                    // which may run SetOutputs while the semaphore is still held.
                    SendAndProcess(CreateSearchTag());
                }
                finally
                {
                    semaphorePolling.Release();
                }
            }

            protected override void Process()
            {
                try
                {
                    if (format == Format.ASCII)
                    {
                        ProcessASCII();
                    }
                    else if (format == Format.Binary)
                    {
                        ProcessBinary();
                    }
                    else
                    {
                        throw new Exception($"Unknown format '{format}'");
                    }
                }
                catch (Exception ex)
                {
                    HandleException("Error while processing response!", ex);
                }
            }

            /// <summary>
            /// Each frame is hex text ended by FRAME_END; e.g. the text 0001 followed by FRAME_END
            /// becomes the bytes 00 01 and is handed to Process(byte[]).
            /// </summary>
            private void ProcessASCII()
            {
                // process all frames completely received
                string sz = null;
                int endOfPacket = -1;
                while ((endOfPacket = buffer.IndexOf(FRAME_END, encoding, out sz)) != -1)
                {
                    // skip packet end
                    int length = endOfPacket + FRAME_END.Length;

                    // trace
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose($"<< {buffer.GetRange(0, length).ToHexString(string.Empty, " ")}");
                    }

                    // convert data from hex string
                    var data = sz.ToByteArray();

                    // remove all bytes from buffer including end
                    buffer.RemoveRange(0, length);

                    // Called after the frame has been removed, so an exception there cannot make
                    // the same frame be read again.
                    Process(data);
                }
            }

            /// <summary>
            /// Binary frames are a two-byte little-endian length followed by that many payload
            /// bytes; e.g. 03 00 00 AA BB gives contentSize 3, totalSize 5 and content 00 AA BB.
            /// </summary>
            private void ProcessBinary()
            {
                // determine length of packet
                if (contentSize == -1 && buffer.Count >= 2)
                {
                    // Read once per frame and kept in contentSize while the rest of the frame has
                    // not yet arrived.
                    contentSize = LittleEndianConverter.ToUInt16(buffer, 0);
                }

                // process all packets completely received
                while (buffer.Count >= 2 + contentSize && contentSize > 0)
                {
                    // skip packet length
                    int totalSize = 2 + contentSize;

                    var packet = buffer.GetRange(0, totalSize).ToArray();

                    // trace
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose($"<< {packet.ToHexString(string.Empty, " ")}");
                    }

                    // skip packet length
                    var content = packet.GetRange(2, contentSize);

                    // remove packet from buffer
                    buffer.RemoveRange(0, totalSize);

                    try
                    {
                        // The finally re-reads the next length even when processing throws, so
                        // contentSize always describes the new head of the buffer.
                        Process(content);
                    }
                    finally
                    {
                        // determine length of packet
                        if (buffer.Count >= 2)
                        {
                            contentSize = LittleEndianConverter.ToUInt16(buffer, 0);
                        }
                        else
                        {
                            // Stays -1 until at least two bytes are buffered; the next call reads
                            // the length at its start.
                            contentSize = -1;
                        }
                    }
                }
            }

            /// <summary>
            /// With checksums on, the last two bytes of a frame hold a little-endian CRC over all
            /// bytes before them. The content is handed on unchanged, including those two bytes.
            /// </summary>
            private void Process(byte[] content)
            {
                try
                {
                    if (hasChecksum)
                    {
                        var crc = CalculateChecksum(content, content.Length - 2);
                        var checksum = LittleEndianConverter.ToUInt16(content, content.Length - 2);

                        // checksum failed?
                        if (crc != checksum)
                        {
                            if (!logger.IsVerboseEnabled())
                            {
                                // log packet explicitly as checksum may have failed
                                logger.Warn($"<< {content.ToHexString(string.Empty, " ")}");
                            }

                            // Thrown before lastCommand is taken, so a frame with a wrong CRC does
                            // not complete the waiting request.
                            throw new Exception("Checksum verification failed!");
                        }
                    }

                    // forward what we did receive; cleared first, so a late or unrequested packet
                    // is not handed to a request that has already been answered, and the woken
                    // sender's next command is not cleared
                    var command = lastCommand;
                    lastCommand = null;
                    command?.Handle.Set(content);
                }
                catch (Exception ex)
                {
                    // Errors are logged here and not raised to ProcessASCII or ProcessBinary, so
                    // later frames in the buffer are still handled.
                    HandleException("Error while processing response!", ex);
                }
            }

            /// <summary>
            /// Default reply handler for SendAndProcess; only search replies are acted on.
            /// </summary>
            private void ProcessResponse(ushort command, byte[] content)
            {
                if (command == COMMAND_SEARCHTAG)
                {
                    ProcessSearchTagResponse(content);
                }
            }

            /// <summary>
            /// Payload after the error byte: found flag, tech byte, type byte, UID length, then the
            /// UID bytes; e.g. 01 xx xx 04 followed by four bytes yields a four-byte UID.
            /// </summary>
            private void ProcessSearchTagResponse(byte[] content)
            {
                // transponder found?
                var found = Convert.ToBoolean(content[0]);
                if (found)
                {
                    var tech = content[1];
                    var type = content[2];
                    var length = content[3];

                    // The UID is converted to decimal text; a card differing from lastNumber is
                    // reported and its verdict shown by SetOutputs, while the same card seen again
                    // is skipped.
                    var uid = content.GetRange(4, length);

                    // convert card number
                    var cardNumber = ConvertCardNumber(uid, leadingZeros);

                    // start new verification?
                    if (cardNumber != lastNumber)
                    {
                        // remember card number
                        lastNumber = cardNumber;

                        // forward card number
                        var isAuthorized = OnCardNumberDetected(cardNumber);

                        // signal result
                        SetOutputs(isAuthorized);
                    }
                }

                // no transponder found?
                else
                {
                    // log
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose("No transponder found!");
                    }

                    // forget card number
                    lastNumber = null;
                }
            }

            private void SendAndProcess(Packet packet)
            {
                SendAndProcess(packet, ProcessResponse);
            }

            /// <summary>
            /// Sends the packet, waits for its reply and dispatches on the first byte: ERROR_NONE
            /// passes the rest of the reply to action, every other value throws with the command
            /// code in hex, e.g. code 0x02 for command 0x0500 gives "Missing parameter for
            /// (command=0x0500)".
            /// </summary>
            private void SendAndProcess(Packet packet, Action<ushort, byte[]> action)
            {
                // execute request
                var response = SendAndWait(packet);

                // process response
                var command = packet.Command;
                var error = response[0];

                // ok?
                if (error == ERROR_NONE)
                {
                    action(command, response.Skip(1).ToArray());
                }

                // unknown function?
                else if (error == ERROR_UNKNOWN_FUNCTION)
                {
                    throw new Exception($"Unknown command (command=0x{command:X4})");
                }

                // missing parameter?
                else if (error == ERROR_MISSING_PARAMETER)
                {
                    throw new Exception($"Missing parameter for (command=0x{command:X4})");
                }

                // unused parameters?
                else if (error == ERROR_UNUSED_PARAMETERS)
                {
                    throw new Exception($"Unused parameters for (command=0x{command:X4})");
                }

                // invalid function?
                else if (error == ERROR_INVALID_FUNCTION)
                {
                    throw new Exception($"Invalid function (command=0x{command:X4})");
                }

                // parser error?
                else if (error == ERROR_PARSER)
                {
                    throw new Exception($"Parser error (command=0x{command:X4})");
                }

                else
                {
                    throw new Exception($"Unknown error (code=0x{error:X2}, command=0x{command:X4})");
                }
            }

            /// <summary>
            /// Builds the frame as command high byte, command low byte, optional parameters and an
            /// optional CRC over those bytes; e.g. LED on with Green gives 04 11 02 before the CRC.
            /// </summary>
            private byte[] SendAndWait(Packet packet)
            {
                // add command
                var data = new List<byte>();
                data.Add((byte)((packet.Command >> 8) & 0xFF));
                data.Add((byte)((packet.Command >> 0) & 0xFF));

                // add data
                if (packet.Data != null && packet.Data.Length > 0)
                {
                    data.AddRange(packet.Data);
                }

                // add checksum
                if (hasChecksum)
                {
                    // The CRC covers command and parameters only, not the binary length prefix or
                    // the ASCII frame end.
                    var crc = CalculateChecksum(data.ToArray(), data.Count);
                    data.AddRange(crc.GetBytes());
                }

                // convert to output format
                byte[] buffer;

                // ascii?
                if (format == Format.ASCII)
                {
                    // Each byte becomes hex text, e.g. 04 11 02 is sent as the text 041102
                    // followed by FRAME_END.
                    buffer = encoding.GetBytes(data.ToHexString(string.Empty) + FRAME_END);
                }

                // binary?
                else if (format == Format.Binary)
                {
                    // The prefix is the byte count as a two-byte value; e.g. three bytes give a
                    // length of 3.
                    var length = ((ushort)(data.Count)).GetBytes();
                    buffer = length.Concat(data).ToArray();
                }

                // not supported?
                else
                {
                    throw new Exception($"Unknown format '{format}'");
                }

                try
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose($">> {buffer.ToHexString(string.Empty, " ")}");
                    }

                    // remember command
                    lastCommand = packet;

                    // send and wait for result
                    client.Write(buffer);
                    // lastCommand is set before the write so a reply arriving at once already
                    // finds its packet; the wait is bounded by the client's read timeout.
                    return packet.Handle.WaitForResult(client.ReadTimeout);
                }
                catch
                {
                    // Cleared on a failed write or wait, so a late reply finds no request and is
                    // dropped instead of completing this finished packet.
                    lastCommand = null;

                    throw;
                }
            }

            /// <summary>
            /// Bitwise CRC-16 processed least significant bit first over the first length bytes of
            /// buffer, with no final inversion; the length argument lets Process(byte[]) leave out
            /// the trailing two checksum bytes.
            /// </summary>
            private static ushort CalculateChecksum(byte[] buffer, int length)
            {
                ushort internalComputationValue = CRC_PRESET;

                for (int i = 0; i < length; ++i)
                {
                    // process byte
                    internalComputationValue ^= buffer[i];

                    // process bits
                    for (int j = 0; j < 8; ++j)
                    {
                        // When the low bit is set, shift and fold in the polynomial; otherwise
                        // only shift.
                        if ((internalComputationValue & 0x0001) != 0)
                        {
                            internalComputationValue >>= 1;
                            internalComputationValue ^= CRC_POLYNOM;
                        }
                        else
                        {
                            internalComputationValue >>= 1;
                        }
                    }
                }

                return internalComputationValue;
            }

            private static string ConvertCardNumber(byte[] uid, bool leadingZeros)
            {
                return uid.ToDecimalString(leadingZeros);
            }

            /// <summary>
            /// Runs inside a poll cycle, so the sleeps delay the next search: half a second plus
            /// command round trips when authorized, two seconds plus round trips when refused.
            /// </summary>
            private void SetOutputs(bool isAuthorized)
            {
                if (isAuthorized)
                {
                    // switch off status led
                    SendAndWait(CreateLedOff(statusLED));

                    // switch on green led & beep
                    SendAndWait(CreateLedBlink(Color.Green, 250, 250));
                    if (shouldBeep)
                    {
                        // Arguments are frequency 2400, 100 ms on, 0 ms off and volume 100; the
                        // refusal beep below lasts 500 ms instead.
                        SendAndWait(CreateBeep(2400, 100, 0, 100));
                    }

                    // switch off green led after half a second
                    Thread.Sleep(500);
                    SendAndWait(CreateLedOff(Color.Green));
                }
                else
                {
                    // switch off status led
                    SendAndWait(CreateLedOff(statusLED));

                    // switch on red led & beep
                    SendAndWait(CreateLedOn(Color.Red));
                    if (shouldBeep)
                    {
                        SendAndWait(CreateBeep(2400, 500, 0, 100));
                    }

                    // switch off red led after 2 seconds
                    Thread.Sleep(2000);
                    SendAndWait(CreateLedOff(Color.Red));
                }

                // switch on status led again
                SendAndWait(CreateLedOn(statusLED));
            }

            private Packet CreateGetVersionString(byte maxLength = 255)
            {
                return new Packet(COMMAND_GET_VERSION_STRING, new byte[] { maxLength });
            }

            private Packet CreateSearchTag(byte maxLength = 32)
            {
                return new Packet(COMMAND_SEARCHTAG, new byte[] { maxLength });
            }

            private Packet CreateLedOn(Color color)
            {
                return new Packet(COMMAND_LED_ON, new byte[] { (byte)color });
            }

            private Packet CreateLedOff(Color color)
            {
                return new Packet(COMMAND_LED_OFF, new byte[] { (byte)color });
            }

            /// <summary>
            /// Parameters are the colour byte followed by the on and off times as two-byte values;
            /// e.g. Green, 250, 250 gives five bytes.
            /// </summary>
            private Packet CreateLedBlink(Color color, ushort onMilliseconds, ushort offMilliseconds)
            {
                var data = new List<byte>(new byte[] { (byte)color });
                data.AddRange(onMilliseconds.GetBytes());
                data.AddRange(offMilliseconds.GetBytes());
                return new Packet(COMMAND_LED_BLINK, data.ToArray());
            }

            /// <summary>
            /// Parameters go on the wire as volume, frequency, on time, off time, an order that
            /// differs from the argument order; seven bytes in all.
            /// </summary>
            private Packet CreateBeep(ushort frequency, ushort onMilliseconds, ushort offMilliseconds, byte volume = 100)
            {
                var data = new List<byte>(new byte[] { volume });
                data.AddRange(frequency.GetBytes());
                data.AddRange(onMilliseconds.GetBytes());
                data.AddRange(offMilliseconds.GetBytes());
                return new Packet(COMMAND_BEEP, data.ToArray());
            }

            #endregion
            #endregion
        }
    }
}
