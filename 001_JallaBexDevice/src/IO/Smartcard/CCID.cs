namespace JallaBex.Device.IO.Smartcard
{
    /// <summary>
    /// APDU command
    /// </summary>
    public class ApduCommand
    {
        #region Constructor
        /// <summary>
        /// Creates a new instance of APDU command.
        /// </summary>
        /// <param name="CLA">Command class</param>
        /// <param name="INS">Instruction class</param>
        /// <param name="P1">Parameter 1</param>
        /// <param name="P2">Parameter 2</param>
        public ApduCommand(byte CLA, byte INS, byte P1, byte P2)
            : this(CLA, INS, P1, P2, null, null)
        {
        }

        /// <summary>
        /// Creates a new instance of APDU command.
        /// </summary>
        /// <param name="CLA">Command class</param>
        /// <param name="INS">Instruction class</param>
        /// <param name="P1">Parameter 1</param>
        /// <param name="P2">Parameter 2</param>
        /// <param name="Le">Length of the response to be obtained</param>
        public ApduCommand(byte CLA, byte INS, byte P1, byte P2, byte Le)
            : this(CLA, INS, P1, P2, null, Le)
        {
        }

        /// <summary>
        /// Creates a new instance of APDU command.
        /// </summary>
        /// <param name="CLA">Command class</param>
        /// <param name="INS">Instruction class</param>
        /// <param name="P1">Parameter 1</param>
        /// <param name="P2">Parameter 2</param>
        /// <param name="Data">Command data block</param>
        public ApduCommand(byte CLA, byte INS, byte P1, byte P2, byte[] Data)
            : this(CLA, INS, P1, P2, Data, null)
        {
        }

        /// <summary>
        /// Creates a new instance of APDU command.
        /// </summary>
        /// <param name="CLA">Command class</param>
        /// <param name="INS">Instruction class</param>
        /// <param name="P1">Parameter 1</param>
        /// <param name="P2">Parameter 2</param>
        /// <param name="Data">Command data block</param>
        /// <param name="Le">Length of the response to be obtained</param>
        public ApduCommand(byte CLA, byte INS, byte P1, byte P2, byte[] Data, byte? Le)
        {
            // The four header bytes always come first. The full command is header, then Lc plus
            // data if there is data, then Le if given. For example, data {0xA0, 0x00} and Le 0
            // give 8 bytes: CLA INS P1 P2 02 A0 00 00.
            byte[] header = { CLA, INS, P1, P2 };
            // Construct command
            System.Collections.Generic.List<byte> commandBytes = new System.Collections.Generic.List<byte>();
            commandBytes.AddRange(header);
            // Add block, if needed
            if (Data != null && Data.Length > 0)
            {
                // Check data block length
                if (Data.Length > 0xFF)
                {
                    throw new System.ArgumentException("Data is too big.", "Data");
                }
                // Obtain data length
                byte lc = (byte)Data.Length;
                // Concat data
                commandBytes.Add(lc);
                commandBytes.AddRange(Data);
            }
            // Add expected length, if needed
            if (Le.HasValue)
            {
                // Le is appended whenever it is given, including 0, so a one-byte 0x00 trailer is
                // still written.
                commandBytes.Add(Le.Value);
            }
            // Data holds the whole encoded command, header included, not just the data block
            // passed in.
            this.Data = commandBytes.ToArray();
            this.CLA = CLA;
            this.INS = INS;
            this.P1 = P1;
            this.P2 = P2;
        }
        #endregion

        #region Public fields
        /// <summary>
        /// Data
        /// </summary>
        public byte[] Data { get; private set; }
        /// <summary>
        /// Command class.
        /// </summary>
        public byte CLA { get; private set; }
        /// <summary>
        /// Instruction class.
        /// </summary>
        public byte INS { get; private set; }
        /// <summary>
        /// Parameter 1.
        /// </summary>
        public byte P1 { get; private set; }
        /// <summary>
        /// Parameter 2.
        /// </summary>
        public byte P2 { get; private set; }
        #endregion
    }

    /// <summary>
    /// Defines smart card attribute identifiers.
    /// </summary>
    public class Attributes
    {
        #region Constructor
        /// <summary>
        /// Creates an instance of attribute ID.
        /// </summary>
        /// <param name="Class">Class of an attribute</param>
        /// <param name="Tag">Tag of an attribute</param>
        public Attributes(ushort Class, ushort Tag)
        {
            // The class fills the high 16 bits and the tag the low 16. For example, class 3 with
            // tag 0x0120 gives 0x00030120.
            this.Id = (((uint)Class) << 16) | Tag;
        }
        /// <summary>
        /// Obtains a raw integer identifier of an attribute.
        /// </summary>
        public uint Id { get; }
        #endregion

        #region Constants
        /// <summary>
        /// Class: vendor information definitions
        /// </summary>
        public const ushort SCARD_CLASS_VENDOR_INFO = 1;
        /// <summary>
        /// Class: communication definitions
        /// </summary>
        public const ushort SCARD_CLASS_COMMUNICATIONS = 2;
        /// <summary>
        /// Class: protocol definition
        /// </summary>
        public const ushort SCARD_CLASS_PROTOCOL = 3;
        /// <summary>
        /// Class: power management
        /// </summary>
        public const ushort SCARD_CLASS_POWER_MGMT = 4;
        /// <summary>
        /// Class: security
        /// </summary>
        public const ushort SCARD_CLASS_SECURITY = 5;
        /// <summary>
        /// Class: mechanical characteristic
        /// </summary>
        public const ushort SCARD_CLASS_MECHANICAL = 6;
        /// <summary>
        /// Class: vendor specific
        /// </summary>
        public const ushort SCARD_CLASS_VENDOR_DEFINED = 7;
        /// <summary>
        /// Class: IFD Protocol
        /// </summary>
        public const ushort SCARD_CLASS_IFD_PROTOCOL = 8;
        /// <summary>
        /// Class: ICC State
        /// </summary>
        public const ushort SCARD_CLASS_ICC_STATE = 9;
        /// <summary>
        /// Class: Performance counters
        /// </summary>
        public const ushort SCARD_CLASS_PERF = 0x7FFE;
        /// <summary>
        /// Class: System-specific
        /// </summary>
        public const ushort SCARD_CLASS_SYSTEM = 0x7FFF;
        #endregion

        #region Attributes
        #region Vendor
        /// <summary>
        /// Vendor attributes use class 1 in the high word, with tags from 0x0100 upward.
        /// </summary>
        public static readonly Attributes SCARD_ATTR_VENDOR_NAME = new Attributes(SCARD_CLASS_VENDOR_INFO, 0x0100);

        public static readonly Attributes SCARD_ATTR_VENDOR_IFD_TYPE = new Attributes(SCARD_CLASS_VENDOR_INFO, 0x0101);

        public static readonly Attributes SCARD_ATTR_VENDOR_IFD_VERSION = new Attributes(SCARD_CLASS_VENDOR_INFO, 0x0102);

        public static readonly Attributes SCARD_ATTR_VENDOR_IFD_SERIAL_NO = new Attributes(SCARD_CLASS_VENDOR_INFO, 0x0103);
        #endregion

        #region Communications
        /// <summary>
        /// Communication attribute under class 2.
        /// </summary>
        public static readonly Attributes SCARD_ATTR_CHANNEL_ID = new Attributes(SCARD_CLASS_COMMUNICATIONS, 0x0110);
        #endregion

        #region Protocol
        /// <summary>
        /// bitmask of supported protocols
        /// </summary>
        public static readonly Attributes SCARD_ATTR_PROTOCOL_TYPES = new Attributes(SCARD_CLASS_PROTOCOL, 0x0120);

        /// <summary>
        /// of default clock rate, in kHz.
        /// </summary>
        public static readonly Attributes SCARD_ATTR_DEFAULT_CLK = new Attributes(SCARD_CLASS_PROTOCOL, 0x0121);

        /// <summary>
        /// max clock rate, in kHz
        /// </summary>
        public static readonly Attributes SCARD_ATTR_MAX_CLK = new Attributes(SCARD_CLASS_PROTOCOL, 0x0122);

        /// <summary>
        /// of default data rate, in bps
        /// </summary>
        public static readonly Attributes SCARD_ATTR_DEFAULT_DATA_RATE = new Attributes(SCARD_CLASS_PROTOCOL, 0x0123);

        /// <summary>
        /// max data rate, in bps
        /// </summary>
        public static readonly Attributes SCARD_ATTR_MAX_DATA_RATE = new Attributes(SCARD_CLASS_PROTOCOL, 0x0124);

        /// <summary>
        /// max Information Field size in bytes
        /// </summary>
        public static readonly Attributes SCARD_ATTR_MAX_IFSD = new Attributes(SCARD_CLASS_PROTOCOL, 0x0125);
        #endregion

        #region Power Management
        /// <summary>
        /// may be called multiple times to return different voltage.
        /// 2 vendor-defined subitems: Vendor Supplied Data Buffer in the format of: Tag (4 bytes, ULONG), 
        /// Number of bytes of data(4 bytes, ULONG), Data (follows the Tag and the Number. 
        /// IFDs shall not return any value if this tag is not recognized).
        /// </summary>
        public static readonly Attributes SCARD_ATTR_POWER_MGMT_SUPPORT = new Attributes(SCARD_CLASS_POWER_MGMT, 0x0131);
        #endregion

        #region Security
        /// <summary>
        /// 3 vendor-defined subitems:
        /// Vendor Supplied Data Buffer in the format of:
        /// Tag (4 bytes, ULONG), Number of bytes of data (4 bytes, ULONG), Data (follows the Tag and the Number).
        /// IFDs shall not return any value if this tag is not recognized
        /// </summary>
        public static readonly Attributes SCARD_ATTR_USER_TO_CARD_AUTH_DEVICE = new Attributes(SCARD_CLASS_SECURITY, 0x0140);

        /// <summary>
        /// The tag value 0x0141 is not defined between this and the previous entry.
        /// </summary>
        public static readonly Attributes SCARD_ATTR_USER_AUTH_INPUT_DEVICE = new Attributes(SCARD_CLASS_SECURITY, 0x0142);
        #endregion

        #region Mechanical
        /// <summary>
        /// Mechanical characteristics attribute under class 6.
        /// </summary>
        public static readonly Attributes SCARD_ATTR_CHARACTERISTICS = new Attributes(SCARD_CLASS_MECHANICAL, 0x0150);
        #endregion

        #region State
        /// <summary>
        /// These current-state values are placed under the IFD protocol class (8), not the ICC
        /// state class. For example, this one is 0x00080201.
        /// </summary>
        public static readonly Attributes SCARD_ATTR_CURRENT_PROTOCOL_TYPE = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x0201);

        public static readonly Attributes SCARD_ATTR_CURRENT_CLK = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x0202);

        public static readonly Attributes SCARD_ATTR_CURRENT_F = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x0203);

        public static readonly Attributes SCARD_ATTR_CURRENT_D = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x0204);

        public static readonly Attributes SCARD_ATTR_CURRENT_N = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x0205);

        public static readonly Attributes SCARD_ATTR_CURRENT_W = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x0206);

        public static readonly Attributes SCARD_ATTR_CURRENT_IFSC = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x0207);

        public static readonly Attributes SCARD_ATTR_CURRENT_IFSD = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x0208);

        public static readonly Attributes SCARD_ATTR_CURRENT_BWT = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x0209);

        public static readonly Attributes SCARD_ATTR_CURRENT_CWT = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x020a);

        public static readonly Attributes SCARD_ATTR_CURRENT_EBC_ENCODING = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x020b);

        public static readonly Attributes SCARD_ATTR_EXTENDED_BWT = new Attributes(SCARD_CLASS_IFD_PROTOCOL, 0x020c);
        #endregion

        #region ICC State
        /// <summary>
        /// ICC state attributes use class 9, with tags from 0x0300 upward.
        /// </summary>
        public static readonly Attributes SCARD_ATTR_ICC_PRESENCE = new Attributes(SCARD_CLASS_ICC_STATE, 0x0300);

        public static readonly Attributes SCARD_ATTR_ICC_INTERFACE_STATUS = new Attributes(SCARD_CLASS_ICC_STATE, 0x0301);

        public static readonly Attributes SCARD_ATTR_CURRENT_IO_STATE = new Attributes(SCARD_CLASS_ICC_STATE, 0x0302);

        public static readonly Attributes SCARD_ATTR_ATR_STRING = new Attributes(SCARD_CLASS_ICC_STATE, 0x0303);

        public static readonly Attributes SCARD_ATTR_ICC_TYPE_PER_ATR = new Attributes(SCARD_CLASS_ICC_STATE, 0x0304);
        #endregion

        #region IFD Driver Values [DEPRECATED VALUES]
        /// <summary>
        /// Reset IFD Communications
        /// </summary>
        public static readonly Attributes SCARD_ATTR_ESC_RESET = new Attributes(SCARD_CLASS_VENDOR_DEFINED, 0xA000);
        /// <summary>
        /// Abort in-progress transaction
        /// </summary>
        public static readonly Attributes SCARD_ATTR_ESC_CANCEL = new Attributes(SCARD_CLASS_VENDOR_DEFINED, 0xA003);
        /// <summary>
        /// Perform a function that requires authentication.
        /// </summary>
        public static readonly Attributes SCARD_ATTR_ESC_AUTHREQUEST = new Attributes(SCARD_CLASS_VENDOR_DEFINED, 0xA005);
        /// <summary>
        /// Get the maximum input size that can be handled in a TPDU
        /// </summary>
        public static readonly Attributes SCARD_ATTR_MAXINPUT = new Attributes(SCARD_CLASS_VENDOR_DEFINED, 0xA007);
        #endregion

        #region Device Instance State [DEPRECATED]
        /// <summary>
        /// Device instance and system-wide unique device name
        /// </summary>
        public static readonly Attributes SCARD_ATTR_DEVICE_UNIT = new Attributes(SCARD_CLASS_SYSTEM, 0x0001);

        /// <summary>
        /// Is device in use?
        /// </summary>
        public static readonly Attributes SCARD_ATTR_DEVICE_IN_USE = new Attributes(SCARD_CLASS_SYSTEM, 0x0002);

        /// <summary>
        /// The _A and _W pairs share the system class 0x7FFF and differ only in tag. The system
        /// class puts 0x7FFF in the high word, for example 0x7FFF0003 here.
        /// </summary>
        public static readonly Attributes SCARD_ATTR_DEVICE_FRIENDLY_NAME_A = new Attributes(SCARD_CLASS_SYSTEM, 0x0003);

        public static readonly Attributes SCARD_ATTR_DEVICE_SYSTEM_NAME_A = new Attributes(SCARD_CLASS_SYSTEM, 0x0004);

        public static readonly Attributes SCARD_ATTR_DEVICE_FRIENDLY_NAME_W = new Attributes(SCARD_CLASS_SYSTEM, 0x0005);

        public static readonly Attributes SCARD_ATTR_DEVICE_SYSTEM_NAME_W = new Attributes(SCARD_CLASS_SYSTEM, 0x0006);

        /// <summary>
        /// Used to suppress T=1 IFS request by user
        /// </summary>
        public static readonly Attributes SCARD_ATTR_SUPRESS_T1_IFS_REQUEST = new Attributes(SCARD_CLASS_SYSTEM, 0x0007);
        #endregion

        #region Performance counters
        /// <summary>
        /// Return the number of transmissions performed
        /// </summary>
        public static readonly Attributes SCARD_PERF_NUM_TRANSMISSIONS = new Attributes(SCARD_CLASS_PERF, 0x0001);

        /// <summary>
        /// Return the number of bytes transmitted/received
        /// </summary>
        public static readonly Attributes SCARD_PERF_BYTES_TRANSMITTED = new Attributes(SCARD_CLASS_PERF, 0x0002);

        /// <summary>
        /// Return the number of 10ths of a microsecond it took to transmit/receive
        /// </summary>
        public static readonly Attributes SCARD_PERF_TRANSMISSION_TIME = new Attributes(SCARD_CLASS_PERF, 0x0003);
        #endregion
        #endregion
    }

    /// <summary>
    /// Command for Control() requests
    /// </summary>
    public class ControlCommand
    {
        #region Constants
        /// <summary>
        /// This is the device type placed in the high word of every code built by SCARD_CTL_CODE.
        /// </summary>
        private const uint FILE_DEVICE_SMARTCARD = 0x00000031;

        /// <summary>
        /// Both are zero, so they add nothing to the code. They are kept so the CTL_CODE layout
        /// stays explicit.
        /// </summary>
        private const byte FILE_ANY_ACCESS = 0;
        private const byte METHOD_BUFFERED = 0;
        #endregion

        #region Standard smart card IOCTL codes for SCardControl()
        /// <summary>
        /// Return: Cold reset the card, Warm reset the card, Power down the card, Query the power state of the socket
        /// </summary>
        public const ushort IOCTL_SMARTCARD_POWER = 1;

        /// <summary>
        /// Return: Information queried via SCARD_ATTR_VALUE
        /// </summary>
        public const ushort IOCTL_SMARTCARD_GET_ATTRIBUTE = 2;

        /// <summary>
        /// Return: Information set via SCARD_ATTR_VALUE
        /// </summary>
        public const ushort IOCTL_SMARTCARD_SET_ATTRIBUTE = 3;

        /// <summary>
        /// Send a command/data exchange to the card
        /// </summary>
        public const ushort IOCTL_SMARTCARD_TRANSMIT = 5;

        /// <summary>
        /// Physically eject the card from the socket
        /// </summary>
        public const ushort IOCTL_SMARTCARD_EJECT = 6;

        /// <summary>
        /// Swallow a card (mechanically lock-in the card in the socket)
        /// </summary>
        public const ushort IOCTL_SMARTCARD_SWALLOW = 7;

        /// <summary>
        /// Check if a card is physically in the socket and determine if the smart card reader is present
        /// </summary>
        public const ushort IOCTL_SMARTCARD_IS_PRESENT = 10;

        /// <summary>
        /// Check if the smart card reader is absent or if the card has been removed physically
        /// </summary>
        public const ushort IOCTL_SMARTCARD_IS_ABSENT = 11;

        /// <summary>
        /// Perform a reaction on the card and negotiate a protocol if it responds
        /// </summary>
        public const ushort IOCTL_SMARTCARD_SET_PROTOCOL = 12;

        /// <summary>
        /// Get the current state of the reader object
        /// </summary>
        public const ushort IOCTL_SMARTCARD_GET_STATE = 14;

        /// <summary>
        /// Get the primary status word from the Smart Card IFD (interface device) driver or reader
        /// </summary>
        public const ushort IOCTL_SMARTCARD_GET_LAST_ERROR = 15;
        #endregion

        #region IOCTL codes
        /// <summary>
        /// This is passed through SCARD_CTL_CODE like any other function number, so it ends up
        /// shifted left by 2 with the smart card device type above it.
        /// </summary>
        private const ushort IOCTL_CCID_ESCAPE = 0x0DAC;
        #endregion

        #region Methods
        private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            // Layout: device type from bit 16 up, access in bits 14 to 15, function in bits 2 to
            // 13, method in bits 0 to 1. A function above 0xFFF would spill into the access bits.
            return (((DeviceType) << 16) | ((Access) << 14) | ((Function) << 2) | (Method));
        }

        private static uint SCARD_CTL_CODE(ushort code)
        {
            // For example, IOCTL_SMARTCARD_POWER (1) becomes (0x31 << 16) | (1 << 2) = 0x00310004.
            return CTL_CODE(FILE_DEVICE_SMARTCARD, code, METHOD_BUFFERED, FILE_ANY_ACCESS);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new instance of control request for sending an APDU command to a device.
        /// The device must support CCID USB class.
        /// </summary>
        /// <param name="command">APDU command</param>
        public ControlCommand(ApduCommand command)
           : this(IOCTL_CCID_ESCAPE, command.Data, 0)
        {
        }

        /// <summary>
        /// Creates a new instance of control request for sending a platform-specific command to a device.
        /// The constructed command has neither input nor output buffer.
        /// </summary>
        /// <param name="code">Platform-specific code</param>
        public ControlCommand(ushort code)
            : this(code, null, -1)
        {
        }

        /// <summary>
        /// Creates a new instance of control request for sending a platform-specific command to a device.
        /// The constructed command has no output buffer and uses provided input.
        /// </summary>
        /// <param name="code">Platform-specific code</param>
        /// <param name="input">Contents of input buffer</param>
        public ControlCommand(ushort code, byte[] input)
            : this(code, input, -1)
        {
        }

        /// <summary>
        /// Creates a new instance of control request for sending a platform-specific command to a device.
        /// </summary>
        /// <param name="code">Platform-specific code</param>
        /// <param name="input">Contents of input buffer</param>
        /// <param name="outputBufferSize">Size of output buffer; zero to obtain the required one; negative value to omit</param>
        public ControlCommand(ushort code, byte[] input, int outputBufferSize)
        {
            // The stored code is already the full control code, not the short function number
            // passed in.
            this.code = SCARD_CTL_CODE(code);
            // A negative size means no output buffer (null). Zero gives an empty array, so the two
            // cases stay distinct, although both report size 0.
            this.outputBuffer = outputBufferSize >= 0 ? new byte[outputBufferSize] : null;
            // The input array is kept by reference, not copied, so later changes by the caller
            // show up in the request.
            this.inputBuffer = input;
        }
        #endregion

        #region Private fields
        private readonly uint code;
        private readonly byte[] inputBuffer;
        private byte[] outputBuffer;
        #endregion

        #region Public fields
        /// <summary>
        /// IO Control code.
        /// </summary>
        public uint Code { get { return this.code; } }
        /// <summary>
        /// Size of input buffer.
        /// </summary>
        public uint InputBufferSize
        {
            get
            {
                // A null input buffer is reported as size 0 rather than failing.
                if (this.inputBuffer == null)
                {
                    return 0;
                }
                return (uint)this.inputBuffer.Length;
            }
        }
        /// <summary>
        /// Input buffer.
        /// </summary>
        public byte[] InputBuffer { get { return this.inputBuffer; } }
        /// <summary>
        /// Size of output buffer.
        /// </summary>
        public uint OutputBufferSize
        {
            get
            {
                // A null output buffer reports size 0, just like an empty one.
                if (this.outputBuffer == null)
                {
                    return 0;
                }
                return (uint)this.outputBuffer.Length;
            }
        }
        /// <summary>
        /// Output buffer.
        /// </summary>
        public byte[] OutputBuffer { get { return this.outputBuffer; } }
        #endregion

        #region Public methods
        /// <summary>
        /// Resizes the output buffer.
        /// </summary>
        /// <param name="newSize">The new size</param>
        public void ResizeOutputBuffer(uint newSize)
        {
            // On a null buffer, Array.Resize allocates a new one. The existing contents are kept
            // up to newSize. A newSize above int.MaxValue becomes negative after the cast and
            // throws.
            System.Array.Resize(ref this.outputBuffer, (int)newSize);
        }
        #endregion
    }
}
