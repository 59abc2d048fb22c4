/*
 * Wraps the Windows HID API so a USB HID device can serve as a byte-stream client. The static part
 * reads device capabilities and descriptor strings through hid.dll, and performs raw reads and
 * writes through kernel32. Client opens two handles to the same device path: an overlapped one
 * bound to the thread pool for asynchronous reads, and a synchronous one for writes and the
 * capability query. Outgoing data is wrapped in fixed-size reports that start with report ID 0.
 * Incoming reports have their first byte removed before they are passed on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using JallaBex.Support;

namespace JallaBex.Device.IO.USB
{
    public static class HID
    {
        /// <summary>
        /// Error-code-to-message map that Client hands to its base class. No code in this class
        /// adds entries, so lookups fall back to the system message.
        /// </summary>
        private static readonly Dictionary<uint, string> CustomErrorCodes = new Dictionary<uint, string>();
        /// <summary>
        /// Size in bytes of the unmanaged buffer used for descriptor strings, and the length passed
        /// to the hid.dll string getters.
        /// </summary>
        private const int MAX_HID_STRING_LENGTH = 126;

        #region External

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetPreparsedData(SafeFileHandle HidDeviceObject, ref IntPtr preparsedData);
        [DllImport("hid.dll", SetLastError = true)]
        private static extern int HidP_GetCaps(IntPtr preparsedData, out HIDP_CAPS capabilities);
        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetManufacturerString(SafeFileHandle HidDeviceObject, IntPtr Buffer, uint BufferLength);
        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetProductString(SafeFileHandle HidDeviceObject, IntPtr Buffer, uint BufferLength);
        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetSerialNumberString(SafeFileHandle HidDeviceObject, IntPtr Buffer, uint BufferLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool ReadFile(SafeFileHandle hFile, byte* pBuffer, uint NumberOfBytesToRead, out uint NumberOfBytesRead, IntPtr Overlapped);
        /// <summary>
        /// This overload is used for overlapped reads on the input handle, which Connect opens with
        /// the Overlapped flag and binds to the thread pool.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool ReadFile(SafeFileHandle hFile, byte* pBuffer, uint NumberOfBytesToRead, out uint NumberOfBytesRead, NativeOverlapped* pOverlapped);
        /// <summary>
        /// This overload is called with IntPtr.Zero for plain blocking writes on the output handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool WriteFile(SafeFileHandle hFile, byte* pBuffer, uint NumberOfBytesToWrite, out uint NumberOfBytesWritten, IntPtr Overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool WriteFile(SafeFileHandle hFile, byte* pBuffer, uint NumberOfBytesToWrite, out uint NumberOfBytesWritten, NativeOverlapped* pOverlapped);

        #endregion

        #region Structs

        /// <summary>
        /// Mirrors the native HIDP_CAPS layout, so field order and the 17-element reserved block
        /// must stay as they are or every later field is read from the wrong offset.
        /// </summary>
        private struct HIDP_CAPS
        {
            public short Usage;
            public short UsagePage;
            public short InputReportByteLength;
            public short OutputReportByteLength;
            public short FeatureReportByteLength;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public short[] Reserved;

            public short NumberLinkCollectionNodes;
            public short NumberInputButtonCaps;
            public short NumberInputValueCaps;
            public short NumberInputDataIndices;
            public short NumberOutputButtonCaps;
            public short NumberOutputValueCaps;
            public short NumberOutputDataIndices;
            public short NumberFeatureButtonCaps;
            public short NumberFeatureValueCaps;
            public short NumberFeatureDataIndices;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fills capabilities from the device's preparsed data. It returns false only when the
        /// preparsed data cannot be obtained, which leaves the caller to read the last Win32 error.
        /// </summary>
        private static bool GetDeviceCapabilities(SafeFileHandle handle, ref HIDP_CAPS capabilities)
        {
            var preparsedData = IntPtr.Zero;

            try
            {
                if (HidD_GetPreparsedData(handle, ref preparsedData))
                {
                    HidP_GetCaps(preparsedData, out capabilities);
                    return true;
                }

                return false;
            }
            finally
            {
                // The preparsed data is freed on every path once it has been obtained, including
                // when HidP_GetCaps throws or returns.
                if (preparsedData != IntPtr.Zero)
                {
                    HidD_FreePreparsedData(preparsedData);
                }
            }
        }

        #endregion

        #region details

        internal static string GetManufacturer(SafeFileHandle handle)
        {
            return GetHidString(handle, HidD_GetManufacturerString);
        }

        internal static string GetProduct(SafeFileHandle handle)
        {
            return GetHidString(handle, HidD_GetProductString);
        }

        internal static string GetSerialNumber(SafeFileHandle handle)
        {
            return GetHidString(handle, HidD_GetSerialNumberString);
        }

        /// <summary>
        /// Shared signature of the three hid.dll string getters, so that GetHidString can run any
        /// one of them.
        /// </summary>
        private delegate bool HidD_GetString(SafeFileHandle HidDeviceObject, IntPtr Buffer, uint BufferLength);

        /// <summary>
        /// Allocates an unmanaged buffer, lets the getter fill it, and decodes the result as a
        /// UTF-16 string. A failed call becomes a Win32Exception carrying the last error code, and
        /// the buffer is freed in every case.
        /// </summary>
        private static string GetHidString(SafeFileHandle handle, HidD_GetString function)
        {
            var buffer = IntPtr.Zero;

            try
            {
                buffer = Marshal.AllocHGlobal(MAX_HID_STRING_LENGTH);

                if (!function(handle, buffer, MAX_HID_STRING_LENGTH))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        #endregion

        #region HID Client

        public class Client : BaseUsbClient
        {
            #region Fields
            /// <summary>
            /// Filled by Connect. InputBufferSize and OutputBufferSize read zero until a successful
            /// connection.
            /// </summary>
            HIDP_CAPS deviceCapabilities;

            /// <summary>
            /// Overlapped handle used only by Read. It must be bound to the thread pool before
            /// BeginReceive starts.
            /// </summary>
            SafeFileHandle handleIn;
            /// <summary>
            /// Synchronous handle used for writes and for reading capabilities.
            /// </summary>
            SafeFileHandle handleOut;
            #endregion

            public Client(NativeMessageBroker nativeBroker, DeviceInformation deviceInfo) : base(nativeBroker, deviceInfo)
            {
            }

            /// <summary>
            /// Both handles must be open and valid. After Release sets them to null, this returns
            /// false.
            /// </summary>
            public override bool IsConnected { get { return handleIn != null && !handleIn.IsInvalid && handleOut != null && !handleOut.IsInvalid; } }

            public override int OpenTimeout
            {
                get
                {
                    throw new NotSupportedException();
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }

            protected override Dictionary<uint, string> CustomErrorCodes
            {
                get
                {
                    return HID.CustomErrorCodes;
                }
            }

            /// <summary>
            /// Report sizes as reported by the device, including the report-ID byte.
            /// </summary>
            public int InputBufferSize { get { return deviceCapabilities.InputReportByteLength; } }
            public int OutputBufferSize { get { return deviceCapabilities.OutputReportByteLength; } }

            public override void Connect()
            {
                if (IsConnected)
                {
                    throw new InvalidOperationException("Already connected");
                }

                try
                {
                    // The input handle is opened overlapped so reads can complete on the thread
                    // pool. The output handle below is opened without that flag, so WriteFile with
                    // a null overlapped pointer blocks until it finishes.
                    this.handleIn = CreateFile(DevicePath, EFileAccess.GenericRead | EFileAccess.GenericWrite, EFileShare.Read | EFileShare.Write,
                       IntPtr.Zero, ECreationDisposition.OpenExisting, EFileAttributes.Overlapped | EFileAttributes.Normal, IntPtr.Zero);

                    if (this.handleIn.IsInvalid)
                    {
                        throw CreateException("Failed to open handle for input", Marshal.GetLastWin32Error());
                    }

                    this.handleOut = CreateFile(DevicePath, EFileAccess.GenericRead | EFileAccess.GenericWrite, EFileShare.Read | EFileShare.Write,
                        IntPtr.Zero, ECreationDisposition.OpenExisting, EFileAttributes.Normal, IntPtr.Zero);

                    if (this.handleOut.IsInvalid)
                    {
                        throw CreateException("Failed to open handle for output", Marshal.GetLastWin32Error());
                    }

                    this.deviceCapabilities = new HIDP_CAPS();

                    // Capabilities are read before any write. The Write overload depends on
                    // OutputReportByteLength to size each report.
                    if (!GetDeviceCapabilities(this.handleOut, ref deviceCapabilities))
                    {
                        throw CreateException("Failed to read device capabilities", Marshal.GetLastWin32Error());
                    }

                    if (!ThreadPool.BindHandle(this.handleIn))
                    {
                        throw new UsbException("Failed to bind handle to thread pool for overlapped I/O");
                    }
                }
                catch
                {
                    Release();
                    throw;
                }

                // Receiving starts only after both handles and the thread-pool binding are in
                // place.
                if (IsConnected)
                {
                    logger.Debug("Connected!");
                    BeginReceive();
                }
            }

            public override void Disconnect()
            {
                Release();
            }

            protected override unsafe bool Read(byte* pBuffer, uint size, out uint bytesRead, NativeOverlapped* pOverlapped)
            {
                return HID.ReadFile(this.handleIn, pBuffer, size, out bytesRead, pOverlapped);
            }

            protected override unsafe bool Write(byte* pBuffer, uint size, out uint bytesWritten)
            {
                return HID.WriteFile(this.handleOut, pBuffer, size, out bytesWritten, IntPtr.Zero);
            }

            /// <summary>
            /// To avoid having to know the outputBufferSize, this overload can be used which automatically pads
            /// the report (and inserts the report ID)
            /// </summary>
            protected override void Write(byte[] buffer, int offset, int count)
            {
                // One byte of every report is taken by the report ID, so at most OutputBufferSize
                // - 1 data bytes fit. For example, with an output report length of 65, a count of
                // 64 is accepted and a count of 65 throws.
                if (count > OutputBufferSize - 1)
                {
                    throw new InvalidOperationException("Data too large for device");
                }

                // Copy the data into a report which is zero'd so it gets padded, add the report ID first
                var report = new byte[OutputBufferSize];
                // Data goes in from index 1 onward, and the rest of the zeroed array is padding.
                // For example, with a 65-byte report and count 10, bytes 1–10 hold data and bytes
                // 11–64 stay zero.
                Array.Copy(buffer, offset, report, 1, Math.Min(count, report.Length - 1));
                report[0] = 0x00; // report ID is always zero

                // The full report length is always written, whatever count was.
                base.Write(report, 0, report.Length);
            }

            protected override void OnDataReceived(byte[] data)
            {
                // Drops the leading byte of each received report, matching the report-ID byte that
                // Write adds to outgoing reports.
                base.OnDataReceived(data.Skip(1).ToArray());
            }

            /// <summary>
            /// Disposes each valid handle and clears both fields, so IsConnected turns false. Safe
            /// to call repeatedly, because null fields are skipped.
            /// </summary>
            private void Release()
            {
                if (this.handleIn != null)
                {
                    if (!this.handleIn.IsInvalid)
                    {
                        this.handleIn.Dispose();
                    }

                    this.handleIn = null;
                }

                if (this.handleOut != null)
                {
                    if (!this.handleOut.IsInvalid)
                    {
                        this.handleOut.Dispose();
                    }

                    this.handleOut = null;
                }
            }
        }

        #endregion
    }
}
