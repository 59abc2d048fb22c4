/*
 * Reads product name, firmware version and hardware revision from PC/SC readers with a
 * vendor-specific APDU that carries a TLV request tree. A getter passes a ReaderCapability leaf to
 * GetReaderInformation. ReaderInformation.Get nests that leaf under the get and root tags, and
 * CreateVendorSpecificCommand encodes the tree into the APDU data. The reply's last two bytes must
 * be status 0x9000, and the rest must decode to one context-specific TLV. A primitive tag 30
 * carries an error code that CreateException turns into an exception, while a constructed tag 29
 * must hold one primitive child with the requested tag, whose data is returned.
 */
using System;
using System.Linq;
using System.Text;
using JallaBex.Device.API;
using JallaBex.Device.IO.Smartcard;
using JallaBex.Events;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    public static partial class HIDGlobal
    {
        public static class Omnikey
        {
            /// <summary>
            /// Base for the concrete reader types, which call the protected getters from
            /// InitializeDeviceInformation.
            /// </summary>
            public abstract class Device : PCSC.Device
            {
                protected static readonly Encoding encoding = Encoding.ASCII;

                protected Device(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, PCSC.Client client, long id, string name, int requestTimeout)
                    : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
                {
                }

                protected Device(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, PCSC.Client client, long id, string name, int requestTimeout, bool leadingZeros)
                    : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
                {
                }

                /// <summary>
                /// Two to four bytes become version parts in order, so 02 05 gives 2.5; any other
                /// length throws.
                /// </summary>
                protected Version GetFirmwareVersion()
                {
                    var bytes = GetReaderInformation(ReaderCapability.FirmwareVersion);
                    if ((bytes == null) || (bytes.Length == 0))
                    {
                        throw new Exception("Invalid response!");
                    }

                    if (bytes.Length == 2)
                    {
                        return new Version(bytes[0], bytes[1]);
                    }

                    if (bytes.Length == 3)
                    {
                        return new Version(bytes[0], bytes[1], bytes[2]);
                    }

                    if (bytes.Length == 4)
                    {
                        return new Version(bytes[0], bytes[1], bytes[2], bytes[3]);
                    }

                    throw new Exception("Invalid response!");
                }

                /// <summary>
                /// The text ends at the first zero byte, or at the array end if there is none.
                /// </summary>
                protected string GetHardwareVersion()
                {
                    var bytes = GetReaderInformation(ReaderCapability.HardwareVersion);
                    if ((bytes == null) || (bytes.Length == 0))
                    {
                        throw new Exception("Invalid response!");
                    }

                    return encoding.GetString(bytes.TakeWhile(c => c != 0).ToArray());  // NULL-terminated string
                }

                protected string GetProductName()
                {
                    var bytes = GetReaderInformation(ReaderCapability.ProductName);
                    if ((bytes == null) || (bytes.Length == 0))
                    {
                        throw new Exception("Invalid response!");
                    }

                    return encoding.GetString(bytes.TakeWhile(c => c != 0).ToArray());  // NULL-terminated string
                }

                /// <summary>
                /// Sends the get request for one capability and walks the reply down to its data,
                /// throwing on any mismatch.
                /// </summary>
                private byte[] GetReaderInformation(ReaderInformation.Branch request)
                {
                    // The leaf tag the reply must echo; Single throws unless the branch has
                    // exactly one child.
                    var child = request.Children.Single();
                    var responseData = client.Send(CreateVendorSpecificCommand(ReaderInformation.Get(request)));
                    if ((responseData == null) || (responseData.Length < 2))
                    {
                        throw new Exception("Invalid response!");
                    }

                    // The status word is the last two bytes, read big-endian, so a reply ending 90
                    // 00 reads as 0x9000.
                    var status = BigEndianConverter.ToUInt16(responseData, responseData.Length - 2);
                    if (status != 0x9000)
                    {
                        throw new Exception(string.Format("Error reading information (status=0x{0:X4})!", status));
                    }

                    // Single requires exactly one top-level TLV object in the rest of the reply.
                    var payload = TLV.Decode(responseData.Take(responseData.Length - 2).ToArray()).Single();
                    if (payload.Type.Class != TLV.Class.ContextSpecific)
                    {
                        throw new Exception("Invalid response!");
                    }

                    if (payload.IsPrimitiv && (payload.Type.Value == 30))
                    {
                        // Error condition
                        throw CreateException(payload.Data);
                    }

                    // The success shape is constructed tag 29 with exactly one child.
                    if (!payload.IsConstructed || (payload.Type.Value != 29) || (payload.Children.Length != 1))
                    {
                        throw new Exception("Invalid response!");
                    }

                    var node = payload.Children.Single();
                    if ((node.Type.Class != TLV.Class.ContextSpecific) || !node.IsPrimitiv)
                    {
                        throw new Exception("Invalid response!");
                    }

                    // The child tag must equal the requested one, for example 5 for
                    // FirmwareVersion.
                    if (node.Type.Value != child.Type.Value)
                    {
                        throw new Exception("Invalid response!");
                    }

                    return node.Data;
                }
            }

            /// <summary>
            /// Read-only leaves under tag 0; the byte picks the item: 2 for product name, 5 for
            /// firmware, 9 for hardware.
            /// </summary>
            private class ReaderCapability : ReaderInformation.Branch
            {
                private const byte TAG_ROOT = 0;

                public static readonly ReaderCapability ProductName = new ReaderCapability(2);
                public static readonly ReaderCapability FirmwareVersion = new ReaderCapability(5);
                public static readonly ReaderCapability HardwareVersion = new ReaderCapability(9);

                private ReaderCapability(byte value)
                    : base(TAG_ROOT, new ReaderInformation.Request(value))
                {
                }

                public override bool CanRead
                {
                    get
                    {
                        return true;
                    }
                }

                public override bool CanWrite
                {
                    get
                    {
                        return false;
                    }
                }
            }

            private static class ReaderInformation
            {
                private const byte TAG_ROOT = 2;
                private const byte TAG_GET = 0;
                private const byte TAG_SET = 1;

                public static TLV.Object Get(Branch branch)
                {
                    if (!branch.CanRead)
                    {
                        throw new InvalidOperationException("Read operation not supported!");
                    }

                    // FirmwareVersion nests as tag 2, holding tag 0, holding tag 0, holding an
                    // empty tag 5.
                    return new Request(TAG_ROOT, new Request(TAG_GET, branch));
                }

                /// <summary>
                /// Nests under tag 1 instead of 0. ReaderCapability reports CanWrite false, so for
                /// it this throws.
                /// </summary>
                public static TLV.Object Set(Branch branch)
                {
                    if (!branch.CanWrite)
                    {
                        throw new InvalidOperationException("Write operation not supported!");
                    }

                    return new Request(TAG_ROOT, new Request(TAG_SET, branch));
                }

                public class Request : TLV.Object
                {
                    /// <summary>
                    /// Leaf with empty data.
                    /// </summary>
                    public Request(byte value)
                        : base(TLV.Class.ContextSpecific, value, new byte[0])
                    {
                    }

                    /// <summary>
                    /// Constructed node with a single child.
                    /// </summary>
                    public Request(byte value, Request child)
                        : base(TLV.Class.ContextSpecific, value, new TLV.Object[] { child })
                    {
                    }
                }

                public abstract class Branch : Request
                {
                    protected Branch(byte value, Request branch)
                        : base(value, branch)
                    {
                    }

                    public abstract bool CanRead { get; }

                    public abstract bool CanWrite { get; }
                }
            }

            /// <summary>
            /// The first byte picks the message and the second is shown in hex: 02 11 gives "Error
            /// reading/writing EEPROM! (code=0x11)". The method returns the exception for the
            /// caller to throw, but throws itself when the data is not exactly two bytes.
            /// </summary>
            private static Exception CreateException(byte[] response)
            {
                if ((response == null) || (response.Length != 2))
                {
                    throw new Exception("Invalid response!");
                }

                var code1 = response[0];
                var code2 = response[1];

                switch (code1)
                {
                    case 0x00:
                        return new Exception(string.Format("Error executing command! (code=0x{0:X2})", code2));

                    case 0x01:
                        return new Exception(string.Format("Error sending response! (code=0x{0:X2})", code2));

                    case 0x02:
                        return new Exception(string.Format("Error reading/writing EEPROM! (code=0x{0:X2})", code2));

                    default:
                        return new Exception(string.Format("Unexpected error! (code=0x{0:X2})", code2));
                }
            }

            /// <summary>
            /// The encoded tree becomes the APDU data; the class, instruction, P1, P2 and last
            /// argument are the same for every request.
            /// </summary>
            private static ApduCommand CreateVendorSpecificCommand(TLV.Object command)
            {
                var data = command.Encode();

                byte p1 = 0x07;
                byte p2 = 0x6B;

                return new ApduCommand(0xFF, 0x70, p1, p2, data, 0);
            }
        }
    }
}
