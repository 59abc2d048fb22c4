/*
 * Drives a serial card reader that sends card track text and answers binary configuration packets
 * over the same byte stream. Start reads the four configuration slots (flag byte, prefix, suffix)
 * and writes back each slot that differs from TrackConfigurations. Process is fed the shared
 * buffer. It first cuts out CRLF-terminated track frames and hands them to ProcessTracks. It then
 * splits binary replies by their length byte and completes the pending request in listRequests
 * with the same command and address. Read and Write block on that request's handle, so they only
 * finish when Process sees the reply or the client timeout ends the wait.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;
using Timer = System.Timers.Timer;

namespace JallaBex.Device.Manager
{
    public static class Glancetron
    {
        /// <summary>
        /// Reports the data of one track, picked by trackNumber, as the card number.
        /// </summary>
        public class JC1290 : CardNumberDevice
        {
            private static readonly Encoding encoding = Encoding.ASCII;
            /// <summary>
            /// Requests sent but not yet answered. Send adds each packet before writing it, Process
            /// removes it when a reply matches, and Read or Write remove it again once their wait
            /// ends.
            /// </summary>
            private readonly List<Packet> listRequests = new List<Packet>();
            /// <summary>
            /// Total byte size of the binary reply at the head of buffer, or -1 while its header is
            /// not yet buffered. It persists across Process calls, so a reply split over several
            /// reads is completed later.
            /// </summary>
            private int packetSize = -1;

            /// <summary>
            /// Wanted settings for slots 0 to 3, index-aligned with the address tables. Slot 0
            /// turns on beep and a CRLF suffix, so its byte is 0x80 | 0x20 = 0xA0 with suffix
            /// length 2. Slots 1 to 3 give 0x80 | 0x08 | 0x10 | 0x02 | 0x01 = 0x9B. The CRLF suffix
            /// matches the \r\n that REGEX_CARD_DATA requires after a frame.
            /// </summary>
            private readonly Configuration[] TrackConfigurations = new Configuration[]
            {
                new Configuration
                {
                    BeepEnabled = true,
                    Suffix = "\r\n",
                },
                new Configuration
                {
                    BeepEnabled = true,
                    StartSentinelEnabled = true,
                    EndSentinelEnabled = true,
                    LeftToRightEnabled = true, 
                    RightToLeftEnabled = true,
                },
                new Configuration
                {
                    BeepEnabled = true,
                    StartSentinelEnabled = true,
                    EndSentinelEnabled = true,
                    LeftToRightEnabled = true, 
                    RightToLeftEnabled = true,
                },
                new Configuration
                {
                    BeepEnabled = true,
                    StartSentinelEnabled = true,
                    EndSentinelEnabled = true,
                    LeftToRightEnabled = true, 
                    RightToLeftEnabled = true,
                },
            };

            /// <summary>
            /// Low address bytes per slot, and every caller pairs them with high byte 0x3A. Prefix
            /// and suffix text sits at the byte after their length byte: for example, slot 0 has
            /// its prefix length at 0x3A10 and its text from 0x3A11.
            /// </summary>
            private readonly byte[] CONFIG_ADDRESS = new byte[] { 0x08, 0x05, 0x06, 0x07 };
            private readonly byte[] PREFIX_ADDRESS = new byte[] { 0x10, 0x20, 0x30, 0x40 };
            private readonly byte[] SUFFIX_ADDRESS = new byte[] { 0x18, 0x28, 0x38, 0x48 };
            /// <summary>
            /// Indexed by trackNumber - 1, so only track numbers 1 to 3 resolve. Track 1 starts
            /// with '%', tracks 2 and 3 with ';', and every track ends with END_SENTINEL.
            /// </summary>
            private readonly char[] START_SENTINELS = new char[] { '%', ';', ';' };
            private readonly char END_SENTINEL = '?';

            private readonly byte trackNumber;
			/// <summary>
			/// Group 1 is a non-whitespace run starting with '%', ';' or '+' and ending with '?'.
			/// The match must be followed by CRLF, which stays outside the group.
			/// </summary>
			private const string REGEX_CARD_DATA = @"([%;\+][^\s]+\?)\r\n";
			/// <summary>
			/// Command byte placed at packet offset 1; a reply is only accepted when its byte 1
			/// equals the request's command.
			/// </summary>
			private const int COMMAND_WRITE = 0x1D;

			private const int COMMAND_READ = 0x1C;

			/// <summary>
			/// Bits of the per-slot configuration byte, read and set through Configuration's
			/// properties.
			/// </summary>
			private const byte FLAG_BEEP = 0x80;

			private const byte FLAG_PREFIX = 0x40;

			private const byte FLAG_SUFFIX = 0x20;

			private const byte FLAG_START_SENTIEL = 0x08;

			private const byte FLAG_END_SENTIEL = 0x10;

			private const byte FLAG_LRC_SENTINEL = 0x04;

			private const byte FLAG_LEFT_TO_RIGHT = 0x02;

			private const byte FLAG_RIGHT_TO_LEFT = 0x01;
			/// <summary>
			/// Frame header: start byte 0x1B, command, address high, address low, data length. A
			/// reply's total size is HEADER_SIZE plus its byte 4.
			/// </summary>
			private const int HEADER_SIZE = 5;

            /// <summary>
            /// One outstanding request; Handle receives the full raw reply, header included.
            /// </summary>
            private sealed class Packet
            {
                public readonly byte Command;
                public readonly short Address;
                public readonly byte[] Data;
                /// <summary>
                /// Goes into header byte 4: the byte count to read for reads, the data length for
                /// writes.
                /// </summary>
                public readonly int Length;
                public readonly ResultWaitHandle<byte[]> Handle = new ResultWaitHandle<byte[]>();

                public Packet(byte command, short address, int length, byte[] data)
                {
                    Command = command;
                    Address = address;
                    Length = length;
                    Data = data;
                }
            }

            /// <summary>
            /// In-memory copy of one slot: a flag byte plus optional prefix and suffix. Setting
            /// Prefix or Suffix through their properties keeps FLAG_PREFIX and FLAG_SUFFIX in step
            /// with whether the text is non-empty.
            /// </summary>
            private sealed class Configuration
            {
                private byte config;
                private string prefix;
                private string suffix;

                public bool BeepEnabled
                {
                    get
                    {
                        return GetFlag(FLAG_BEEP);
                    }
                    set
                    {
                        SetFlag(FLAG_BEEP, value);
                    }
                }

                public bool LRCSentinelEnabled
                {
                    get
                    {
                        return GetFlag(FLAG_LRC_SENTINEL);
                    }

                    set
                    {
                        SetFlag(FLAG_LRC_SENTINEL, value);
                    }
                }

                public bool StartSentinelEnabled
                {
                    get
                    {
                        return GetFlag(FLAG_START_SENTIEL);
                    }
                    set
                    {
                        SetFlag(FLAG_START_SENTIEL, value);
                    }
                }

                public bool EndSentinelEnabled
                {
                    get
                    {
                        return GetFlag(FLAG_END_SENTIEL);
                    }
                    set
                    {
                        SetFlag(FLAG_END_SENTIEL, value);
                    }
                }

                public bool LeftToRightEnabled
                {
                    get
                    {
                        return GetFlag(FLAG_LEFT_TO_RIGHT);
                    }

                    set
                    {
                        SetFlag(FLAG_LEFT_TO_RIGHT, value);
                    }
                }

                public bool RightToLeftEnabled
                {
                    get
                    {
                        return GetFlag(FLAG_RIGHT_TO_LEFT);
                    }
                    set
                    {
                        SetFlag(FLAG_RIGHT_TO_LEFT, value);
                    }
                }

                /// <summary>
                /// Checked by the validating SetFlag on each assignment; a longer value throws and
                /// leaves the slot unchanged.
                /// </summary>
                [MaxLength(5)]
                public string Prefix
                {
                    get
                    {
                        return prefix;
                    }

                    set
                    {
                        SetFlag(FLAG_PREFIX, ref prefix, value);
                    }
                }

                [MaxLength(5)]
                public string Suffix
                {
                    get
                    {
                        return suffix;
                    }

                    set
                    {
                        SetFlag(FLAG_SUFFIX, ref suffix, value);
                    }
                }

                /// <summary>
                /// Raw flag byte, written to the device as is.
                /// </summary>
                public byte Value
                {
                    get
                    {
                        return config;
                    }
                }

                public Configuration()
                    : this(0x00)
                {
                }
                public Configuration(byte value)
                {
                    config = value;
                }
                /// <summary>
                /// Used for values read back from the device. The flag byte is stored exactly as
                /// read, without deriving the prefix and suffix bits from the strings.
                /// </summary>
                public Configuration(byte value, string prefix, string suffix)
                {
                    config = value;
                    this.prefix = prefix;
                    this.suffix = suffix;
                }

                /// <summary>
                /// Slots compare equal when byte, prefix and suffix all match. ReadPrefix and
                /// ReadSuffix return null for length 0, which equals an unset string in
                /// TrackConfigurations, so such slots are not rewritten.
                /// </summary>
                public override bool Equals(object obj)
                {
                    if (obj == null || GetType() != obj.GetType())
                    {
                        return false;
                    }

                    var other = (Configuration)obj;
                    return Value == other.Value
                         && object.Equals(Prefix, other.Prefix)
                         && object.Equals(Suffix, other.Suffix);
                }

                /// <summary>
                /// XOR of the parts; null strings are skipped, so equal configurations give equal
                /// hashes.
                /// </summary>
                public override int GetHashCode()
                {
                    var hashCode = Value.GetHashCode();
                    if (Prefix != null)
                    {
                        hashCode ^= Prefix.GetHashCode();
                    }
                    if (Suffix != null)
                    {
                        hashCode ^= Suffix.GetHashCode();
                    }
                    return hashCode;
                }

                private bool GetFlag(byte flag)
                {
                    return (config & flag) != 0;
                }

                /// <summary>
                /// Sets or clears one bit; the cast is needed because ~ on a byte yields an int.
                /// Clearing 0x20 from 0xA0 gives 0x80.
                /// </summary>
                private void SetFlag(byte flag, bool enabled)
                {
                    if (enabled)
                    {
                        config |= flag;
                    }
                    else
                    {
                        config &= (byte)~flag;
                    }
                }

                /// <summary>
                /// Validates value against the attributes of the calling property, whose name comes
                /// from CallerMemberName. It then sets the flag when value is non-empty and stores
                /// value.
                /// </summary>
                private void SetFlag(byte flag, ref string property, string value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
                {
                    // Only reached when a caller passes null explicitly, since the compiler
                    // otherwise fills in the calling member's name.
                    if (propertyName == null)
                    {
                        throw new ArgumentException(@"The parameter 'propertyName' must not be null or empty.", "propertyName");
                    }

                    var results = new List<ValidationResult>();
                    var context = new ValidationContext(this, null, null)
                    {
                        MemberName = propertyName
                    };
                    // Each failed ValidationResult becomes a ValidationException inside one
                    // AggregateException; nothing is changed before the throw.
                    if (!Validator.TryValidateProperty(value, context, results))
                    {
                        throw new AggregateException("Validation failed!", results.Select(result => new ValidationException(result.ToString())));
                    }

                    SetFlag(flag, !string.IsNullOrEmpty(value));
                    property = value;
                }
            }

            /// <summary>
            /// trackNumber picks which track ProcessTracks reports and must be 1 to 3 to index
            /// START_SENTINELS.
            /// </summary>
            public JC1290(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, byte trackNumber)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
            {
                this.trackNumber = trackNumber;
            }

            /// <summary>
            /// All slots are read first, then only the changed ones are written, each step waiting
            /// for its reply.
            /// </summary>
            protected override void Start(bool reconnect)
            {
                base.Start(reconnect);

                // Index i of the read list lines up with TrackConfigurations because
                // ReadConfigurations walks that same array.
                ReadConfigurations().ForEach((int i, Configuration currentConfig) =>
                {
                    var newConfig = TrackConfigurations[i];
                    if (!currentConfig.Equals(newConfig))
                    {
                        WriteConfiguration(i, newConfig);
                    }
                });
            }

            /// <summary>
            /// Makes two passes over buffer: text frames first, then binary replies while any
            /// request is pending.
            /// </summary>
            protected override void Process()
            {
                var regex = new Regex(REGEX_CARD_DATA);

                Match match = null;
                // Each hit removes everything from the buffer's start through the match's end, so
                // bytes before a frame are dropped with it.
                while ((match = RegexExtensions.Match(regex, buffer, encoding)).Success)
                {
					var content = match.Groups[1].Value;
					if (logger.IsVerboseEnabled())
					{
						logger.Verbose("<< " + content);
					}

					buffer.RemoveRange(0, match.Index + match.Length);

					ProcessTracks(content);
                }

                if (listRequests.Count > 0)
                {
                    // The length is only known once the five header bytes are in; a read reply 1B
                    // 1C 3A 08 01 nn gives 5 + 1 = 6.
                    if ((packetSize == -1) && (buffer.Count >= HEADER_SIZE))
                    {
                        packetSize = HEADER_SIZE + buffer[4];
                    }

                    while ((buffer.Count >= packetSize) && (packetSize > 0))
                    {
                        var packetData = buffer.Take(packetSize).ToArray();
                        // Pairs reply and request on the command byte and on the address from
                        // bytes 2 and 3; 3A 08 gives 0x3A08.
                        var request = listRequests.FirstOrDefault(p => (p.Command == packetData[1]) && (p.Address == CreateAddress(packetData[2], packetData[3])));
                        if (request != null)
                        {
                            buffer.RemoveRange(0, packetSize);
                            // Derives the next packet's size at once if its header is already
                            // buffered, otherwise waits for more bytes.
                            if (buffer.Count >= HEADER_SIZE)
                            {
                                packetSize = HEADER_SIZE + buffer[4];
                            }
                            else
                            {
                                packetSize = -1;
                            }

                            if (logger.IsVerboseEnabled())
                            {
                                logger.Verbose("<< " + packetData.ToHexString(string.Empty, " "));
                            }

                            // Completes the waiting Read or Write; callers skip the header with
                            // HEADER_SIZE or take the last byte.
                            request.Handle.Set(packetData);
                            listRequests.Remove(request);
                        }
                        else
                        {
                            // An unmatched packet stays at the head of buffer and stops the loop,
                            // so later replies behind it wait.
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Cuts the selected track out of a frame. With trackNumber 2 and content "%AB?;4567?",
            /// ';' is at 4 and the next '?' is at 9. The reported data is then the substring from 5
            /// of length 4, "4567".
            /// </summary>
            private void ProcessTracks(string content)
            {
                try
                {
                    // The first occurrence of the sentinel is used.
                    var startIndex = content.IndexOf(START_SENTINELS[trackNumber - 1]);
                    var endIndex = startIndex != -1 ? content.IndexOf(END_SENTINEL, startIndex) : -1;
                    // If either sentinel is missing, nothing is reported.
                    if ((startIndex != -1) && (endIndex != -1))
                    {
                        startIndex++;
                        var trackData = content.Substring(startIndex, endIndex - startIndex);
                        OnCardNumberDetected(trackData);
                    }
                }
                catch (Exception e)
                {
                    // Any error, such as a trackNumber outside 1 to 3 or a failing handler, goes
                    // to HandleException instead of leaving Process.
                    HandleException(string.Format("Failed to process track '{0}'", content), e);
                }
            }

            /// <summary>
            /// Reads slots in order. Each slot costs three to five round trips: the flag byte, the
            /// prefix length and text, and the suffix length and text.
            /// </summary>
            private List<Configuration> ReadConfigurations()
            {
                var list = new List<Configuration>();
                for (int i = 0; i < TrackConfigurations.Length; i++)
                {
                    list.Add(ReadConfiguration(i));
                }
                return list;
            }

            /// <summary>
            /// Sends a read request and returns the raw reply, header included. The finally removes
            /// the packet whatever the outcome, so an abandoned request cannot match a later reply.
            /// </summary>
            private byte[] Read(short address, int length)
            {
                var packet = new Packet(COMMAND_READ, address, length, null);
                try
                {
                    return Send(packet).WaitForResult(client.ReadTimeout);
                }
                finally
                {
                    listRequests.Remove(packet);
                }
            }

            /// <summary>
            /// Writes data and waits for the device's reply with the same command and address; the
            /// reply bytes are not used.
            /// </summary>
            private void Write(short address, params byte[] data)
            {
                var packet = new Packet(COMMAND_WRITE, address, data.Length, data);
                try
                {
                    Send(packet).WaitForResult(client.WriteTimeout);
                }
                finally
                {
                    listRequests.Remove(packet);
                }
            }

            /// <summary>
            /// Builds the frame and registers the packet. Read(0x3A08, 1) goes out as 1B 1C 3A 08
            /// 01, and a write appends its data after the header.
            /// </summary>
            private ResultWaitHandle<byte[]> Send(Packet packet)
            {
                var dataLength = packet.Data != null ? packet.Data.Length : 0;
                var bytes = new byte[HEADER_SIZE + dataLength];
                bytes[0] = 0x1B;        // start
                bytes[1] = packet.Command;
                bytes[2] = (byte)((packet.Address >> 8) & 0xFF);
                bytes[3] = (byte)((packet.Address >> 0) & 0xFF);
                // Length has to fit in one byte.
                bytes[4] = (byte)packet.Length;
                if (dataLength > 0)
                {
                    Array.Copy(packet.Data, 0, bytes, HEADER_SIZE, dataLength);
                }

                try
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose(">> " + bytes.ToHexString(string.Empty, " "));
                    }

                    // Registered before writing so a reply arriving at once can be matched; a
                    // failed write unregisters it and rethrows.
                    listRequests.Add(packet);
                    client.Write(bytes);
                }
                catch
                {
                    listRequests.Remove(packet);
                    throw;
                }
                return packet.Handle;
            }

            protected override TimeSpan IdleTimeout
            {
                get
                {
                    return TimeSpan.FromMinutes(5);
                }
            }

            /// <summary>
            /// Reconnects when the idle timer fires, with IdleTimeout at five minutes. A failure is
            /// logged and reported as a lost connection instead of thrown.
            /// </summary>
            protected override void OnIdleTimerElapsed()
            {
                try
                {
                    Reconnect();
                }
                catch (Exception e)
                {
                    // Reconnecting has been failed!
                    logger.Error("Reconnect failed!", e);
                    OnConnectionLost();
                }
            }

            /// <summary>
            /// Joins two bytes: 0x3A and 0x08 give 0x3A08.
            /// </summary>
            private short CreateAddress(byte high, byte low)
            {
                return (short)(high << 8 | low);
            }

            /// <summary>
            /// The flag byte is the last byte of a one-byte read reply.
            /// </summary>
            private Configuration ReadConfiguration(int trackNumber)
            {
                var address = CONFIG_ADDRESS[trackNumber];
                var config = Read(CreateAddress(0x3A, address), 1).Last();
                var prefix = ReadPrefix(trackNumber);
                var suffix = ReadSuffix(trackNumber);
                return new Configuration(config, prefix, suffix);
            }

            /// <summary>
            /// Writes the flag byte, then the prefix, then the suffix, each waiting for its own
            /// reply.
            /// </summary>
            private void WriteConfiguration(int trackNumber, Configuration configuration)
            {
                var address = CONFIG_ADDRESS[trackNumber];
                Write(CreateAddress(0x3A, address), new[] { configuration.Value });
                WritePrefix(trackNumber, configuration.Prefix);
                WriteSuffix(trackNumber, configuration.Suffix);
            }

            /// <summary>
            /// Reads the length byte, then that many text bytes from the next address, and decodes
            /// the part after the header. Length 0 gives null.
            /// </summary>
            private string ReadPrefix(int trackNumber)
            {
                var address = PREFIX_ADDRESS[trackNumber];
                var prefixLength = Read(CreateAddress(0x3A, address), 1).Last();
                if (prefixLength == 0)
                {
                    return null;
                }

                var data = Read(CreateAddress(0x3A, (byte)(address + 1)), prefixLength);
                return encoding.GetString(data, HEADER_SIZE, data.Length - HEADER_SIZE);
            }

            /// <summary>
            /// Writes the length byte, then the ASCII text at the next address; null or empty
            /// writes only length 0.
            /// </summary>
            private void WritePrefix(int trackNumber, string prefix)
            {
                var hasPrefix = !string.IsNullOrEmpty(prefix);
                var prefixLength = hasPrefix ? prefix.Length : 0;
                var address = PREFIX_ADDRESS[trackNumber];
                Write(CreateAddress(0x3A, address), new[] { (byte)prefixLength });
                if (hasPrefix)
                {
                    Write(CreateAddress(0x3A, (byte)(address + 1)), encoding.GetBytes(prefix));
                }
            }

            private string ReadSuffix(int trackNumber)
            {
                var address = SUFFIX_ADDRESS[trackNumber];
                var suffixLength = Read(CreateAddress(0x3A, address), 1).Last();
                if (suffixLength == 0)
                {
                    return null;
                }

                var data = Read(CreateAddress(0x3A, (byte)(address + 1)), suffixLength);
                return encoding.GetString(data, HEADER_SIZE, data.Length - HEADER_SIZE);
            }

            /// <summary>
            /// For slot 0 and suffix CRLF, 0x3A18 gets 02, then the frame 1B 1D 3A 19 02 0D 0A
            /// writes the text.
            /// </summary>
            private void WriteSuffix(int trackNumber, string suffix)
            {
                var hasSuffix = !string.IsNullOrEmpty(suffix);
                var suffixLength = hasSuffix ? suffix.Length : 0;
                var address = SUFFIX_ADDRESS[trackNumber];
                Write(CreateAddress(0x3A, address), new[] { (byte)suffixLength });
                if (hasSuffix)
                {
                    Write(CreateAddress(0x3A, (byte)(address + 1)), encoding.GetBytes(suffix));
                }
            }
        }
    }
}
