using Microsoft.Win32.SafeHandles;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace JallaBex.Device.IO.USB
{
    /// <summary>
    /// A wrapper of WinUSB API
    /// </summary>
    public static class WinUSB
    {
        #region Native API

        #region Constants
        /// <summary>
        /// ERROR_NO_MORE_ITEMS
        /// </summary>
        private const int ERROR_NO_MORE_ITEMS = 259;
        #endregion

        #region Structures

        #region Descriptor types
        /// <summary>
        /// Represents the type of a given WinUSB descriptor.
        /// </summary>
        private enum DescriptorType
        {
            /// <summary>
            /// Device descriptor
            /// </summary>
            DEVICE = 1,
            /// <summary>
            /// Configuration descriptor - it includes inlined interface and endpoint descriptors
            /// </summary>
            CONFIGURATION = 2,
            /// <summary>
            /// String descriptor
            /// </summary>
            STRING = 3
        }
        #endregion

        #region Policy types
        /// <summary>
        /// Represents the various policies that can be set on a pipe.
        /// </summary>
        private enum PolicyType
        {
            /// <summary>
            /// When enabled, a write request whose length is a multiple of the maximum packet size is terminated
            /// with a zero-length packet. This policy is disabled by default.
            /// </summary>
            SHORT_PACKET_TERMINATE = 0x01,
            /// <summary>
            /// When enabled, WinUsb_ReadPipe sends a CLEAR_FEATURE request to the device if a read request returns STALL. 
            /// This policy is disabled by default. If disabled, a read request fails if it receives a STALL error from the device.
            /// </summary>
            AUTO_CLEAR_STALL = 0x02,
            /// <summary>
            /// Specifies the timeout interval, in milliseconds, for any read or write operation on the pipe. The default and minimum value is 0, 
            /// which means that there is no timeout and an I/O operation will not complete until it succeeds or fails due to an error. If the timeout 
            /// interval is exceeded, the operation is canceled.
            /// </summary>
            PIPE_TRANSFER_TIMEOUT = 0x03,
            /// <summary>
            /// When enabled, a read request shorter than the packet sent by the device completes, and the remaining data
            /// is kept for the next read request.
            /// </summary>
            ALLOW_PARTIAL_READS = 0x05,
            /// <summary>
            /// When enabled together with ALLOW_PARTIAL_READS, data that does not fit into the read buffer is discarded
            /// instead of being kept for the next read request.
            /// </summary>
            AUTO_FLUSH = 0x06,
            /// <summary>
            /// When enabled, a read request completes only after the requested number of bytes has been received;
            /// short packets do not complete it.
            /// </summary>
            IGNORE_SHORT_PACKETS = 0x04,
            /// <summary>
            /// Maximum number of bytes in a single transfer supported by the pipe.
            /// </summary>
            MAXIMUM_TRANSFER_SIZE = 0x08,
            /// <summary>
            /// When enabled, the pipe is reset when the device resumes from suspend.
            /// </summary>
            RESET_PIPE_ON_RESUME = 0x09,
            /// <summary>
            /// When enabled, read requests bypass the queuing and error handling of WinUSB to improve throughput.
            /// </summary>
            RAW_IO = 0x07
        }
        #endregion

        #region Pipe type
        /// <summary>
        /// Describes the different types of USB pipes.
        /// </summary>
        private enum USBD_PIPE_TYPE
        {
            /// <summary>
            /// Control
            /// </summary>
            UsbdPipeTypeControl,
            /// <summary>
            /// Isochronous
            /// </summary>
            UsbdPipeTypeIsochronous,
            /// <summary>
            /// Bulk
            /// </summary>
            UsbdPipeTypeBulk,
            /// <summary>
            /// Interrupt
            /// </summary>
            UsbdPipeTypeInterrupt
        }
        #endregion

        #region USB Configuration Descriptor Structure
        /// <summary>
        /// Type definition for a standard USB configuration descriptor.
        /// </summary>
        private struct USB_CONFIGURATION_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public ushort wTotalLength;
            public byte bNumInterfaces;
            public byte bConfigurationValue;
            public byte iConfiguration;
            public byte bmAttributes;
            public byte MaxPower;
        }
        #endregion

        #region USB Interface Descriptor Structure
        /// <summary>
        /// Type definition for a standard USB interface descriptor.
        /// </summary>
        private struct USB_INTERFACE_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte bInterfaceNumber;
            public byte bAlternateSetting;
            public byte bNumEndpoints;
            public byte bInterfaceClass;
            public byte bInterfaceSubClass;
            public byte bInterfaceProtocol;
            public byte iInterface;
        }
        #endregion

        #region WinUSB Pipe Info Structure
        /// <summary>
        /// Represents information associated with USB pipe.
        /// </summary>
        private struct WINUSB_PIPE_INFORMATION
        {
            public USBD_PIPE_TYPE PipeType;
            public byte PipeId;
            public UInt16 MaximumPacketSize;
            public byte Interval; // Only applicable for interrupt or isochronous endpoints.
        }
        #endregion

        #endregion

        #region Functions

        #region Initialization and Termination Functions
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_Initialize(
            SafeFileHandle DeviceHandle,
            ref IntPtr InterfaceHandle);
        #endregion

        #region Control Request Functions
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_GetDescriptor(
            IntPtr InterfaceHandle,
            byte DescriptorType,
            byte Index,
            ushort LanguageID,
            IntPtr Buffer,
            uint BufferLength,
            out uint LengthTransferred);
        #endregion

        #region Multi Interface / Alternate Setting Management Functions
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_GetAssociatedInterface(
            IntPtr InterfaceHandle,
            byte AssociatedInterfaceIndex,
            out IntPtr AssociatedInterfaceHandle);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_QueryInterfaceSettings(
            IntPtr InterfaceHandle,
            byte AlternateSettingNumber,
            out USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);
        #endregion

        #region Pipe Management Functions
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_QueryPipe(
            IntPtr InterfaceHandle,
            byte AlternateInterfaceNumber,
            byte PipeIndex,
            out WINUSB_PIPE_INFORMATION PipeInformation);
        #endregion

        #region I/O Operation Functions

        // Unfortunately we can't provide a buffer here, since we only know its type when this function is invoked.
        // This means that we need to pin the buffer separately (using e.g. GCHandle.Alloc()), and pass its pointer.
        [DllImport("winusb.dll", SetLastError = true)]
        private unsafe static extern bool WinUsb_ReadPipe(
            IntPtr InterfaceHandle,
            byte PipeID,
            byte* /*PUCHAR*/ pBuffer,
            uint /*ULONG*/ BufferLength,
            out uint /*PULONG*/ LengthTransferred,
            IntPtr /*LPOVERLAPPED*/ Overlapped);

        // Unfortunately we can't provide a buffer here, since we only know its type when this function is invoked.
        // This means that we need to pin the buffer separately (using e.g. GCHandle.Alloc()), and pass its pointer.
        [DllImport("winusb.dll", SetLastError = true)]
        private unsafe static extern bool WinUsb_ReadPipe(
            IntPtr InterfaceHandle,
            byte PipeID,
            byte* /*PUCHAR*/ pBuffer,
            uint /*ULONG*/ BufferLength,
            out uint /*PULONG*/ LengthTransferred,
            NativeOverlapped* pOverlapped);

        // Unfortunately we can't provide a buffer here, since we only know its type when this function is invoked.
        // This means that we need to pin the buffer separately (using e.g. GCHandle.Alloc()), and pass its pointer.
        [DllImport("winusb.dll", SetLastError = true)]
        private unsafe static extern bool WinUsb_WritePipe(
            IntPtr InterfaceHandle,
            byte PipeID,
            byte* /*PUCHAR*/ pBuffer,
            uint /*ULONG*/ BufferLength,
            out uint /*PULONG*/ LengthTransferred,
            IntPtr /*LPOVERLAPPED*/ Overlapped);

        // Unfortunately we can't provide a buffer here, since we only know its type when this function is invoked.
        // This means that we need to pin the buffer separately (using e.g. GCHandle.Alloc()), and pass its pointer.
        [DllImport("winusb.dll", SetLastError = true)]
        private unsafe static extern bool WinUsb_WritePipe(
            IntPtr InterfaceHandle,
            byte PipeID,
            byte* /*PUCHAR*/ pBuffer,
            uint /*ULONG*/ BufferLength,
            out uint /*PULONG*/ LengthTransferred,
            NativeOverlapped* pOverlapped);

        #endregion

        #region Policy Functions
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_GetPipePolicy(
            IntPtr InterfaceHandle,
            byte PipeID,
            uint PolicyType,
            ref uint ValueLength,
            out uint Value);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_SetPipePolicy(
            IntPtr InterfaceHandle,
            byte PipeID,
            uint PolicyType,
            uint ValueLength,
            ref uint Value);
        #endregion

        #region Disposal Function
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_Free(
            IntPtr InterfaceHandle);
        #endregion

        #endregion

        #endregion

        #region Custom Error Codes
        /// <summary>
        /// Error code to string conversion
        /// </summary>
        private static readonly Dictionary<uint, string> CustomErrorCodes = new Dictionary<uint, string>();
        #endregion

        #region USB Client
        /// <summary>
        /// USB client implementation using WinUSB backend
        /// </summary>
        public class Client : BaseUsbClient
        {
            #region Private fields
            /// <summary>
            /// Native WinUSB interface handle
            /// </summary>
            private IntPtr handleInterface = IntPtr.Zero;
            /// <summary>
            /// Native WinUSB device handle
            /// </summary>
            private IntPtr handleWinUsb = IntPtr.Zero;
            /// <summary>
            /// Reference to a character device descriptor
            /// </summary>
            private SafeFileHandle handleDevice = null;

            /// <summary>
            /// Identifier of a pipe for input
            /// </summary>
            private byte? pipeIn = null;
            /// <summary>
            /// Identifier of a pipe for output
            /// </summary>
            private byte? pipeOut = null;

            /// <summary>
            /// Read operation timeout in milliseconds
            /// </summary>
            private int readTimeout = 0;
            /// <summary>
            /// Write operation timeout in milliseconds
            /// </summary>
            private int writeTimeout = 0;
            #endregion

            #region Constructor
            /// <summary>
            /// Creates a new instance of USB client with WinUSB backend.
            /// </summary>
            /// <param name="nativeBroker">Local broker for event handling</param>
            /// <param name="deviceInfo">Information on a device being USB-connected</param>
            public Client(NativeMessageBroker nativeBroker, DeviceInformation deviceInfo) : base(nativeBroker, deviceInfo)
            {
            }
            #endregion

            #region BaseUsbClient
            /// <summary>
            /// WinUSB client connection state
            /// </summary>
            public override bool IsConnected
            {
                get
                {
                    // Connected means both pipe IDs were resolved. Disconnect clears them first,
                    // so this turns false before any native handle is freed.
                    return this.pipeIn.HasValue && this.pipeOut.HasValue;
                }
            }

            /// <summary>
            /// OpenTimeout is not supported
            /// </summary>
            public override int OpenTimeout
            {
                get
                {
                    // Opening is a single CreateFile call with no wait, so there is no open
                    // timeout to get or set.
                    throw new NotSupportedException();
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// WinUSB tries to implement Read operation timeout itself
            /// </summary>
            public override int ReadTimeout
            {
                get
                {
                    // While connected, the value is read back from the IN pipe's
                    // PIPE_TRANSFER_TIMEOUT policy, so it reflects what WinUSB actually applies.
                    // When not connected, the cached field is returned instead.
                    if (this.pipeIn.HasValue)
                    {
                        return (int)GetPipePolicy(this.pipeIn.Value, PolicyType.PIPE_TRANSFER_TIMEOUT);
                    }
                    return this.readTimeout;
                }
                set
                {
                    // The value is always cached, even when it is also pushed to a live pipe.
                    // Connect applies the cached value to the pipe it opens, so a timeout set
                    // before connecting is not lost. A negative value is cast to uint, so -1
                    // becomes 4294967295 ms.
                    if (this.pipeIn.HasValue)
                    {
                        SetPipePolicy(this.pipeIn.Value, PolicyType.PIPE_TRANSFER_TIMEOUT, (uint)value);
                    }
                    this.readTimeout = value;
                }
            }

            /// <summary>
            /// WinUSB tries to implement Write operation timeout itself
            /// </summary>
            public override int WriteTimeout
            {
                get
                {
                    // This mirrors ReadTimeout but uses the OUT pipe's policy.
                    if (this.pipeOut.HasValue)
                    {
                        return (int)GetPipePolicy(this.pipeOut.Value, PolicyType.PIPE_TRANSFER_TIMEOUT);
                    }
                    return this.writeTimeout;
                }
                set
                {
                    // Same caching rule as ReadTimeout: the value survives until the next Connect,
                    // which applies it to the OUT pipe.
                    if (this.pipeOut.HasValue)
                    {
                        SetPipePolicy(this.pipeOut.Value, PolicyType.PIPE_TRANSFER_TIMEOUT, (uint)value);
                    }
                    this.writeTimeout = value;
                }
            }
            #endregion

            #region BaseUsbClient
            /// <summary>
            /// WinUSB client error code to name converter
            /// </summary>
            protected override Dictionary<uint, string> CustomErrorCodes
            {
                get { return WinUSB.CustomErrorCodes; }
            }
            #endregion

            #region WinUSB-specific
            /// <summary>
            /// Function for WinUSB device interface discovery
            /// </summary>
            public WinUSB.Interface.Factory Interface { get; set; }
            /// <summary>
            /// Function for input pipe discovery
            /// </summary>
            public Pipe.Factory InPipe { get; set; }
            /// <summary>
            /// Function for output pipe discovery
            /// </summary>
            public Pipe.Factory OutPipe { get; set; }
            #endregion

            #region Public methods
            /// <summary>
            /// Connects to a device via WinUSB.
            /// </summary>
            public override void Connect()
            {
                // Connecting twice would overwrite live handles without freeing them, so a second
                // call is refused.
                if (IsConnected)
                {
                    throw new InvalidOperationException("Already connected");
                }
                try
                {
                    // Initialize: GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING,
                    // FILE_FLAG_OVERLAPPED | FILE_ATTRIBUTE_NORMAL
                    this.handleDevice = CreateFile(this.DevicePath, EFileAccess.GenericRead | EFileAccess.GenericWrite,
                        EFileShare.Read | EFileShare.Write, IntPtr.Zero, ECreationDisposition.OpenExisting, EFileAttributes.Overlapped | EFileAttributes.Normal, IntPtr.Zero);
                    // CreateFile reports failure with an invalid handle, not an exception. The
                    // Win32 error has to be read right away, before any other native call replaces
                    // it.
                    if (this.handleDevice.IsInvalid)
                    {
                        throw CreateException("Failed to open device handle", Marshal.GetLastWin32Error());
                    }
                    // The WinUSB handle belongs to the device file handle, so that file handle
                    // must stay open until the WinUSB handle is freed in Release.
                    if (!WinUsb_Initialize(this.handleDevice, ref this.handleWinUsb))
                    {
                        throw CreateException("Failed to initialize WinUSB", Marshal.GetLastWin32Error());
                    }
                    // The interface handle is needed first, because pipe discovery and every pipe
                    // policy call work on it, not on the WinUSB handle. The Interface, InPipe and
                    // OutPipe factories must be assigned before Connect; a null factory throws
                    // here and the catch releases everything.
                    this.handleInterface = this.Interface.Invoke(this.handleWinUsb);
                    // Pipe IDs are taken from the interface's alternate setting 0 by the Pipe
                    // factories.
                    this.pipeIn = this.InPipe.Invoke(this.handleWinUsb, this.handleInterface);
                    this.pipeOut = this.OutPipe.Invoke(this.handleWinUsb, this.handleInterface);

                    // Initialize timeouts
                    SetPipePolicy(this.pipeIn.Value, PolicyType.PIPE_TRANSFER_TIMEOUT, (uint)this.readTimeout);
                    // Timeouts can only be set once both pipe IDs exist, since the policy is per
                    // pipe. The values come from the fields cached by the timeout setters.
                    SetPipePolicy(this.pipeOut.Value, PolicyType.PIPE_TRANSFER_TIMEOUT, (uint)this.writeTimeout);

                    // Bind the handle to the thread pool for overlapped I/O
                    if (!ThreadPool.BindHandle(this.handleDevice))
                    {
                        throw new UsbException("Failed to bind handle to thread pool for overlapped I/O");
                    }
                }
                catch
                {
                    // Any failure part-way through frees whatever native handles were already
                    // obtained, then rethrows the original exception unchanged.
                    this.pipeIn = null;
                    this.pipeOut = null;
                    Release();
                    throw;
                }
                // This is checked again so that receiving starts only when both pipes were found.
                if (IsConnected)
                {
                    this.logger.Debug("Connected!");
                    BeginReceive();
                }
            }

            /// <summary>
            /// Disconnects from a device.
            /// </summary>
            public override void Disconnect()
            {
                // Logical disconnect
                this.pipeIn = null;
                // The pipes are cleared before the handles are freed. From this point the timeout
                // getters and setters use the cached fields and no longer call into a freed
                // interface handle.
                this.pipeOut = null;

                // Physical disconnect
                Release();
            }
            #endregion

            #region BaseUsbClient
            /// <summary>
            /// Reads incoming data from input pipe
            /// </summary>
            /// <param name="pBuffer">Receiving buffer</param>
            /// <param name="size">Number of bytes to read</param>
            /// <param name="bytesRead">Number of bytes actually read</param>
            /// <param name="pOverlapped">Overlapped structure (optional, can be nil)</param>
            /// <returns>Read status</returns>
            protected unsafe override bool Read(byte* pBuffer, uint size, out uint bytesRead, NativeOverlapped* pOverlapped)
            {
                // Bit 7 of a USB endpoint address is the direction bit, and it is set for IN.
                // Reading from an OUT pipe is refused before any native call. If not connected,
                // .Value on the null pipe ID throws InvalidOperationException.
                if ((this.pipeIn.Value & 0x80) != 0x80)
                {
                    throw new InvalidOperationException("Cannot read from a pipe with OUT direction");
                }
                // With a non-null overlapped pointer the call may return false with a pending
                // status; the caller must then wait for completion on the bound handle.
                return WinUsb_ReadPipe(this.handleInterface, this.pipeIn.Value, pBuffer, size, out bytesRead, pOverlapped);
            }

            /// <summary>
            /// Writes data into output pipe
            /// </summary>
            /// <param name="pBuffer">Buffer with data to be sent</param>
            /// <param name="size">Number of bytes to write</param>
            /// <param name="bytesWritten">Number of bytes actually written</param>
            /// <returns>Write status</returns>
            protected unsafe override bool Write(byte* pBuffer, uint size, out uint bytesWritten)
            {
                // An OUT endpoint has bit 7 clear. For example, 0x02 can be written, but 0x81
                // cannot.
                if ((this.pipeOut.Value & 0x80) != 0x00)
                {
                    throw new InvalidOperationException("Cannot write to a pipe with IN direction");
                }
                // The write is synchronous because no overlapped structure is passed. It is
                // bounded only by the OUT pipe's transfer timeout, and 0 means it waits
                // indefinitely.
                return WinUsb_WritePipe(this.handleInterface, this.pipeOut.Value, pBuffer, size, out bytesWritten, IntPtr.Zero);
            }
            #endregion

            #region Requests & policies
            /// <summary>
            /// Gets a WinUSB device descriptor
            /// </summary>
            /// <typeparam name="T">Type of descriptor to get</typeparam>
            /// <param name="type">Descriptor type</param>
            /// <param name="result">Descriptor object</param>
            /// <returns>Success status</returns>
            private bool GetDescriptor<T>(DescriptorType type, ref T result) where T : struct
            {
                // Index 0 selects the first descriptor of the given type.
                return GetDescriptor<T>(type, 0, ref result);
            }

            /// <summary>
            /// Gets a WinUSB device descriptor
            /// </summary>
            /// <typeparam name="T">Type of descriptor to get</typeparam>
            /// <param name="type">Descriptor type</param>
            /// <param name="index">Descriptor index</param>
            /// <param name="result">Descriptor object</param>
            /// <returns>Success status</returns>
            private bool GetDescriptor<T>(DescriptorType type, byte index, ref T result) where T : struct
            {
                // The buffer is sized to T exactly, so at most sizeof(T) bytes of the descriptor
                // are requested.
                int size = Marshal.SizeOf(typeof(T));
                IntPtr buffer = IntPtr.Zero;
                uint sizeTransferred = 0;
                try
                {
                    buffer = Marshal.AllocHGlobal(size);
                    // The current contents of result are copied into the buffer before the call.
                    Marshal.StructureToPtr(result, buffer, true);
                    // The current culture's LCID is truncated to 16 bits and passed as the
                    // language ID. This only matters for string descriptors.
                    if (WinUsb_GetDescriptor(this.handleInterface, (byte)type, index, (ushort)CultureInfo.CurrentCulture.LCID, buffer, (uint)size, out sizeTransferred))
                    {
                        // The struct is filled in only on success; on failure, result is left as
                        // the caller passed it.
                        result = (T)Marshal.PtrToStructure(buffer, typeof(T));
                        return true;
                    }
                    return false;
                }
                finally
                {
                    if (buffer != IntPtr.Zero)
                    {
                        // The buffer is freed on every path, including exceptions thrown by the
                        // marshalling calls.
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }

            /// <summary>
            /// Obtains a policy value of a pipe
            /// </summary>
            /// <param name="pipeId">Pipe identifier</param>
            /// <param name="policyType">Policy identifier</param>
            /// <returns>Policy value</returns>
            private uint GetPipePolicy(byte pipeId, PolicyType policyType)
            {
                uint result;
                // valueLength is both input and output: it gives the buffer size in and the
                // written size out. The policies read here are 4-byte values.
                uint valueLength = (uint)Marshal.SizeOf(typeof(uint));
                // Besides a failed call, a reply whose length is not 4 bytes is also treated as an
                // error, so a partly filled result is never returned.
                if (!WinUsb_GetPipePolicy(this.handleInterface, pipeId, (uint)policyType, ref valueLength, out result) || valueLength != Marshal.SizeOf(typeof(uint)))
                {
                    throw CreateException("Failed to read pipe policy", Marshal.GetLastWin32Error());
                }
                return result;
            }

            /// <summary>
            /// Changes a policy value of a pipe
            /// </summary>
            /// <param name="pipeId">Pipe identifier</param>
            /// <param name="policyType">Policy identifier</param>
            /// <param name="value">Policy value</param>
            private void SetPipePolicy(byte pipeId, PolicyType policyType, uint value)
            {
                // The value is passed by reference as a 4-byte buffer, so only 32-bit policies
                // such as PIPE_TRANSFER_TIMEOUT can be set through this method.
                if (!WinUsb_SetPipePolicy(this.handleInterface, pipeId, (uint)policyType, (uint)Marshal.SizeOf(typeof(uint)), ref value))
                {
                    throw CreateException("Failed to write pipe policy", Marshal.GetLastWin32Error());
                }
            }
            #endregion

            #region Disposal
            /// <summary>
            /// Releases unmanaged resources.
            /// </summary>
            private void Release()
            {
                // Handles are freed in the reverse order they were obtained: interface, then the
                // WinUSB handle, then the device file. Each field is zeroed after freeing, so
                // calling Release again does nothing.
                if (this.handleInterface != IntPtr.Zero)
                {
                    WinUsb_Free(this.handleInterface);
                    this.handleInterface = IntPtr.Zero;
                }
                if (this.handleWinUsb != IntPtr.Zero)
                {
                    WinUsb_Free(this.handleWinUsb);
                    this.handleWinUsb = IntPtr.Zero;
                }
                // The file handle is closed last, because the WinUSB handles were opened on it.
                if (this.handleDevice != null)
                {
                    if (!this.handleDevice.IsInvalid)
                    {
                        this.handleDevice.Dispose();
                    }
                    this.handleDevice = null;
                }
            }
            #endregion
        }
        #endregion

        #region I/O
        #region Interface discovery
        /// <summary>
        /// Allows finding an interface by its index, class, or class and protocol
        /// </summary>
        public static class Interface
        {
            /// <summary>
            /// Delegate for an interface discovery by index, class, or class and protocol
            /// </summary>
            /// <param name="handleWinUsb">WinUSB device handle</param>
            /// <returns>WinUSB interface handle</returns>
            public delegate IntPtr Factory(IntPtr handleWinUsb);

            /// <summary>
            /// Returns a discovery function which allows finding an interface of a device by its index
            /// </summary>
            /// <param name="index">Interface index</param>
            /// <returns>Discovery function (can be safely passed to a client)</returns>
            public static Factory FromIndex(byte index)
            {
                // Each call to the returned function yields a new interface handle, and the client
                // frees it in Release. The index is relative to the associated interfaces, as
                // WinUsb_GetAssociatedInterface numbers them.
                return (IntPtr handleWinUsb) =>
                {
                    IntPtr handleInterface = IntPtr.Zero;
                    if (!WinUsb_GetAssociatedInterface(handleWinUsb, index, out handleInterface))
                    {
                        throw new UsbException(string.Format("Unable to find interface with index '{0}'", index), Marshal.GetLastWin32Error(), CustomErrorCodes);
                    }
                    return handleInterface;
                };
            }
            /// <summary>
            /// Returns a discovery function which allows finding an interface of a device by its class
            /// </summary>
            /// <param name="deviceClass">USB device class</param>
            /// <returns>Discovery function (can be safely passed to a client)</returns>
            public static Factory FromClass(UsbDeviceClass deviceClass)
            {
                return FromFilter((USB_INTERFACE_DESCRIPTOR interfaceDescriptor) =>
                {
                    // The enum is compared through its int value against the byte bInterfaceClass
                    // from the descriptor.
                    return interfaceDescriptor.bInterfaceClass == (int)deviceClass;
                });
            }
            /// <summary>
            /// Returns a discovery function which allows finding an interface of a device by its class and protocol
            /// </summary>
            /// <param name="deviceClass">USB device class</param>
            /// <param name="protocol">USB protocol code</param>
            /// <returns>Discovery function (can be safely passed to a client)</returns>
            public static Factory FromClassAndProtocol(UsbDeviceClass deviceClass, byte protocol)
            {
                return FromFilter((USB_INTERFACE_DESCRIPTOR interfaceDescriptor) =>
                {
                    // Both class and protocol must match. An interface with the right class but
                    // another protocol is skipped.
                    return interfaceDescriptor.bInterfaceClass == (int)deviceClass && interfaceDescriptor.bInterfaceProtocol == protocol;
                });
            }

            /// <summary>
            /// Returns a discovery function which allows finding a device's interface by filtering
            /// </summary>
            /// <param name="predicate">Filtering function</param>
            /// <returns>Discovery function (can be safely passed to a client)</returns>
            private static Factory FromFilter(Predicate<USB_INTERFACE_DESCRIPTOR> predicate)
            {
                // Factory
                return (IntPtr handleWinUsb) =>
                {
                    // Indices 0 to 254 are probed. ERROR_NO_MORE_ITEMS ends the scan early. Any
                    // other error aborts it, so an interface that cannot be opened is not skipped.
                    for (byte i = 0; i < 0xFF; i++)
                    {
                        IntPtr handleInterface = IntPtr.Zero;
                        bool found = false;
                        if (!WinUsb_GetAssociatedInterface(handleWinUsb, i, out handleInterface))
                        {
                            if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                            {
                                break;
                            }
                            throw new UsbException("Failed to enumerate interfaces", Marshal.GetLastWin32Error(), CustomErrorCodes);
                        }
                        try
                        {
                            USB_INTERFACE_DESCRIPTOR interfaceDescriptor;
                            // Only alternate setting 0 of each interface is tested against the
                            // predicate.
                            if (!WinUsb_QueryInterfaceSettings(handleInterface, 0, out interfaceDescriptor))
                            {
                                throw new UsbException("Failed to query interface settings", Marshal.GetLastWin32Error(), CustomErrorCodes);
                            }
                            // found is set before returning, so the finally block keeps the
                            // matched handle open for the caller.
                            found = predicate(interfaceDescriptor);
                            if (found)
                            {
                                return handleInterface;
                            }
                        }
                        finally
                        {
                            if (!found)
                            {
                                // Handles that did not match, and handles whose query threw, are
                                // freed here. That way only the returned handle remains open.
                                WinUsb_Free(handleInterface);
                            }
                        }
                    }
                    // This is reached when the interfaces run out or all 255 indices were probed
                    // without a match.
                    throw new UsbException("Unable to find specified interface");
                };
            }
        }
        #endregion

        #region Pipe discovery
        /// <summary>
        /// Allows discovering a pipe by its index or direction
        /// </summary>
        public static class Pipe
        {
            /// <summary>
            /// Delegate for a pipe discovery by index or direction
            /// </summary>
            /// <param name="handleWinUsb">WinUSB device handle</param>
            /// <param name="handleInterface">Interface identifier</param>
            /// <returns>Pipe identifier</returns>
            public delegate byte Factory(IntPtr handleWinUsb, IntPtr handleInterface);

            /// <summary>
            /// Returns a discovery function which allows discovering a pipe by index
            /// </summary>
            /// <param name="index">Pipe index</param>
            /// <returns>Discovery function (can be safely passed to a client)</returns>
            public static Factory FromIndex(byte index)
            {
                return (IntPtr handleWinUsb, IntPtr handleInterface) =>
                {
                    WINUSB_PIPE_INFORMATION pipeInformation;
                    // The index counts endpoints in alternate setting 0. It is an endpoint
                    // position, not an endpoint address.
                    if (!WinUsb_QueryPipe(handleInterface, 0, index, out pipeInformation))
                    {
                        throw new UsbException(string.Format("Unable to find pipe with index '{0}'", index), Marshal.GetLastWin32Error(), CustomErrorCodes);
                    }
                    return pipeInformation.PipeId;
                };
            }
            /// <summary>
            /// Returns a discovery function which allows discovering a pipe by logical identifier and direction
            /// </summary>
            /// <param name="id">Pipe logical identifier (>=0, <=0x7F)</param>
            /// <param name="direction">Pipe direction</param>
            /// <returns>Discovery function (can be safely passed to a client)</returns>
            public static Factory FromId(byte id, UsbPipeDirection direction)
            {
                return FromFilter((WINUSB_PIPE_INFORMATION pipeInformation) =>
                {
                    // The full pipe ID must equal id plus the numeric value of direction. So id is
                    // the endpoint number without the direction bit, and direction supplies that
                    // bit.
                    return pipeInformation.PipeId == (id + (byte)direction);
                });
            }
            /// <summary>
            /// Returns a discovery function which allows discovering a pipe by its direction
            /// </summary>
            /// <param name="direction">USB pipe direction</param>
            /// <returns>Discovery function (can be safely passed to a client)</returns>
            public static Factory FromDirection(UsbPipeDirection direction)
            {
                return FromFilter((WINUSB_PIPE_INFORMATION pipeInformation) =>
                {
                    // Only bit 7 is compared, so the first endpoint in the given direction wins,
                    // whatever its type.
                    return (pipeInformation.PipeId & 0x80) == (byte)direction;
                });
            }
            /// <summary>
            /// Returns a discovery function which allows discovering a pipe by filtering
            /// </summary>
            /// <param name="predicate">Filtering function</param>
            /// <returns>Discovery function (can be safely passed to a client)</returns>
            private static Factory FromFilter(Predicate<WINUSB_PIPE_INFORMATION> predicate)
            {
                return (IntPtr handleWinUsb, IntPtr handleInterface) =>
                {
                    USB_INTERFACE_DESCRIPTOR interfaceDescriptor;
                    // The endpoint count comes from alternate setting 0, and the pipes below are
                    // queried in that same setting.
                    if (!WinUsb_QueryInterfaceSettings(handleInterface, 0, out interfaceDescriptor))
                    {
                        throw new UsbException("Failed to query interface settings", Marshal.GetLastWin32Error(), CustomErrorCodes);
                    }
                    // Endpoints are scanned in descriptor order, and the first one the predicate
                    // accepts is returned. An interface with zero endpoints falls straight through
                    // to the exception.
                    for (byte i = 0; i < interfaceDescriptor.bNumEndpoints; i++)
                    {
                        WINUSB_PIPE_INFORMATION pipeInformation;
                        if (!WinUsb_QueryPipe(handleInterface, 0, i, out pipeInformation))
                        {
                            throw new UsbException("Failed to query pipe information", Marshal.GetLastWin32Error(), CustomErrorCodes);
                        }
                        if (predicate(pipeInformation))
                        {
                            return pipeInformation.PipeId;
                        }
                    }
                    // No endpoint of this interface satisfied the predicate.
                    throw new UsbException("Unable to find specified pipe");
                };
            }
        }
        #endregion
        #endregion
    }
}
