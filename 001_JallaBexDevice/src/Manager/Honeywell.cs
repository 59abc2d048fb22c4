/*
 * Supplies shared framing for barcode readers that also accept commands. Packet wraps a Request as
 * prefix bytes plus body plus a storage byte for sending, and splits a received reply into a body
 * and its trailing storage byte. CommandDevice keeps a locked list of outstanding requests. Send
 * adds a request before writing, and Process drains the receive buffer, either completing the
 * matching pending request or cutting an unsolicited frame at FRAME_END and passing it to the
 * subclass's ProcessDecoded. InitializeDeviceInformation sends a revision query and turns its
 * "key: value" lines into a device description.
 */
using log4net;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.HHP;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace JallaBex.Device.Manager
{
    public static partial class Honeywell
    {
        private const byte SYN = 0x16;
        private const byte CR = 0x0D;

        /// <summary>
        /// Maps each of the two storage types to the byte that ends a packet; any other value
        /// throws. The same byte is used to build packets and, in Matches, to recognise where a
        /// reply ends.
        /// </summary>
        private static byte ToByte(this StorageType value)
        {
            switch (value)
            {
                case StorageType.Permanent:
                    return 0x2E;
                case StorageType.Temporary:
                    return 0x21;
                default:
                    throw new ArgumentOutOfRangeException("value");
            }
        }

        /// <summary>
        /// Holds one outgoing or incoming frame as a body plus its storage byte.
        /// </summary>
        private class Packet
        {
            private static readonly byte[] PREFIX = new byte[] { SYN, (byte)'M', CR };
            public readonly byte[] Body;
            public readonly byte Storage;

            public Packet(Request request)
            {
                if (request == null)
                {
                    throw new ArgumentNullException("request");
                }
                this.Body = request.ToByteArray();
                Storage = request.StorageType.ToByte();
            }

            /// <summary>
            /// Everything before the last byte becomes the body and the last byte is the storage
            /// byte; no prefix is stripped. For example, 5 bytes give a 4-byte body. Fewer than 2
            /// bytes are rejected.
            /// </summary>
            public Packet(byte[] content)
            {
                if (content == null)
                {
                    throw new ArgumentNullException("content");
                }
                if (content.Length < 2)
                {
                    throw new InvalidOperationException("Invalid packet!");
                }
                Body = content.GetRange(0, content.Length - 1);
                Storage = content.Last();
            }

            /// <summary>
            /// Output is the 3 prefix bytes, then the body, then the storage byte; a 3-byte body
            /// gives 7 bytes.
            /// </summary>
            public byte[] ToByteArray()
            {
                var content = new List<byte>(PREFIX);
                content.AddRange(Body);
                content.Add(Storage);
                return content.ToArray();
            }
        }

        private static class Revision
        {
            /// <summary>
            /// Keys looked up in the "key: value" lines of the revision reply.
            /// </summary>
            public static class Keys
            {
                public const string ProductName = "Product Name";
                public const string BootloaderRevision = "Boot Revision";
                public const string FirmwareRevision = "Software Revision";
                public const string SerialNumber = "Serial Number";
            }

            private const string TAG = "REV";
            public static readonly Parameter Information = new Parameter(TAG, "INF");
        }

        /// <summary>
        /// Base for readers that take commands; subclasses supply FRAME_END and handle unsolicited
        /// frames in ProcessDecoded.
        /// </summary>
        public abstract class CommandDevice : CardNumberDevice
        {
            protected static readonly Encoding encoding = Request.Encoding;

            protected CommandDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            /// <summary>
            /// The wait for the revision reply is not inside the try, so a timeout or failed
            /// response propagates to the caller. The reply text is split on CRLF with empty lines
            /// dropped.
            /// </summary>
            protected override void InitializeDeviceInformation()
            {
                var revision = new Request.Command(Revision.Information);
                var response = Send(new Request(StorageType.Permanent, revision)).WaitForSuccess(client.ReadTimeout);
                var lines = encoding.GetString(response.Get(Revision.Information)).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                var information = new List<string>();

                // The type name serves as the title when the reply has no product name.
                string title = GetType().Name;
                try
                {
                    // Each line must split on ": " into exactly two parts, or the whole parse
                    // throws. A repeated key also throws in ToDictionary.
                    var result = lines.Select(line => line.Split(new[] { ": " }, StringSplitOptions.RemoveEmptyEntries))
                        .Assert(pair => pair.Length == 2, () => new Exception("Invalid message format!"))
                        .ToDictionary(pair => pair[0], pair => pair[1]);

                    string productName;
                    if (result.TryGetValue(Revision.Keys.ProductName, out productName))
                    {
                        title = productName;
                    }

                    string firmwareRevision;
                    if (result.TryGetValue(Revision.Keys.FirmwareRevision, out firmwareRevision))
                    {
                        information.Add("Firmware " + firmwareRevision);
                    }

                    string bootloaderRevision;
                    if (result.TryGetValue(Revision.Keys.BootloaderRevision, out bootloaderRevision))
                    {
                        information.Add("Bootloader " + bootloaderRevision);
                    }

                    string serialNumber;
                    if (result.TryGetValue(Revision.Keys.SerialNumber, out serialNumber))
                    {
                        information.Add("Serial No. " + serialNumber);
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Warn("Error parsing response!", e);
                    }
                    // On a parse failure the raw lines are used instead, with ": " replaced by a
                    // space.
                    information.AddRange(lines.Select(line => line.Replace(": ", " ")));
                }

                // When nothing was collected, the device information is left unchanged. Otherwise
                // it is the title followed by the items joined with "; " in parentheses.
                if (information.Count > 0)
                {
                    UpdateDeviceInformation(string.Format("Honeywell {0} ({1})", title, string.Join("; ", information)));
                }
            }

            /// <summary>
            /// Consumes complete frames until the buffer is empty or only a partial frame remains,
            /// leaving that remainder for the next call.
            /// </summary>
            protected override void Process()
            {
                try
                {
                    while (buffer.Count > 0)
                    {
                        Request request = null;
                        string decoded = null;
                        int index;

                        bool matched;
                        lock (listRequests)
                        {
                            // The frame type is decided by prefix alone. If a pending request's
                            // prefix matches but its full reply has not arrived, the loop breaks
                            // and waits even when a FRAME_END is already present.
                            matched = listRequests.Any(r => buffer.StartsWith(r.GetPrefix()));
                            if (matched)
                            {
                                if ((index = Matches(buffer.ToArray(), out request)) == -1)
                                {
                                    break;
                                }
                                // Adds 1 to include the storage byte at the returned index in the
                                // frame.
                                index += 1;
                                // The request is removed while the lock is held, so a second reply
                                // cannot match it.
                                listRequests.Remove(request);
                            }
                            else
                            {
                                if ((index = buffer.IndexOf(FRAME_END, encoding, out decoded)) == -1)
                                {
                                    break;
                                }
                                index += FRAME_END.Length;
                            }
                        }

                        // Parsing and completing the handle happen outside the lock.
                        byte[] content = buffer.GetRange(0, index).ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + content.ToHexString());
                        }
                        buffer.RemoveRange(0, index);
                        if (matched)
                        {
                            var packet = new Packet(content);
                            var response = request.ParseResponse(packet.Body);
                            request.Handle.Set(response);
                        }
                        else
                        {
                            ProcessDecoded(decoded, content);
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception ends this pass. Bytes already removed stay removed, and the
                    // rest remain buffered.
                    HandleException("Error processing message!", e);
                }
            }

            /// <summary>
            /// Receives the text decoded by the buffer search together with the raw frame bytes,
            /// terminator included.
            /// </summary>
            protected abstract void ProcessDecoded(string decoded, byte[] content);

            /// <summary>
            /// The request is listed before its bytes are written, so an immediate reply can be
            /// matched. It is returned so the caller can wait on its Handle. If the write fails,
            /// the request is removed and the exception is rethrown.
            /// </summary>
            protected Request Send(Request request)
            {
                var packet = new Packet(request);
                byte[] bytes = packet.ToByteArray();
                try
                {
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose(">> " + bytes.ToHexString());
                    }
                    lock (listRequests)
                    {
                        listRequests.Add(request);
                    }
                    // A request whose wait times out is removed, so it cannot take a later reply.
                    request.Handle.WaitFailed += () =>
                    {
                        lock (listRequests)
                        {
                            listRequests.Remove(request);
                        }
                    };
                    client.Write(bytes);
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
            /// Guarded by locking the list itself. Send adds entries, while Process and failed
            /// waits remove them.
            /// </summary>
            private readonly List<Request> listRequests = new List<Request>();

            /// <summary>
            /// Must be called with the lock held. Requests are checked in list order, and the first
            /// whose match is followed directly by its storage byte wins. Example: a match at index
            /// 0 with length 10 needs content[10] to equal the storage byte, returns 10, and
            /// Process then takes an 11-byte frame. Returns -1 when no request matches or the
            /// storage byte has not arrived yet.
            /// </summary>
            private int Matches(byte[] content, out Request result)
            {
                foreach (var request in listRequests)
                {
                    Request.Match match = request.Matches(content);
                    if (match.Success)
                    {
                        int index = match.Index + match.Length;
                        if (index < content.Length && content[index] == request.StorageType.ToByte())
                        {
                            result = request;
                            return index;
                        }
                    }
                }
                result = null;
                return -1;
            }

            /// <summary>
            /// Terminator used only for frames that match no pending request.
            /// </summary>
            protected abstract string FRAME_END { get; }
        }
    }
}
