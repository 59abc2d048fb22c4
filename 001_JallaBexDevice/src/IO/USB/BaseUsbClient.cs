using Microsoft.Win32.SafeHandles;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace JallaBex.Device.IO.USB
{
    /// <summary>
    /// Base of the USB clients. The subclass opens the device and does the native read and write;
    /// this class runs the overlapped receive loop on the thread pool (the subclass binds its
    /// handle with ThreadPool.BindHandle before BeginReceive) and reports arrival and removal of
    /// the device path.
    /// </summary>
    public abstract class BaseUsbClient : BaseClient, IDisposable
    {
        #region Native API

        private const int ERROR_SEM_TIMEOUT = 121;
        private const int ERROR_IO_PENDING = 997;

        /// <summary>
        /// Size of each read. A HID read returns whole input reports, a WinUSB read up to this many
        /// bytes.
        /// </summary>
        private const int RECEIVE_BUFFER_SIZE = 1024;

        [Flags]
        protected enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000
        }

        [Flags]
        protected enum EFileShare : uint
        {
            Read = 0x00000001,
            Write = 0x00000002
        }

        protected enum ECreationDisposition : uint
        {
            OpenExisting = 3
        }

        [Flags]
        protected enum EFileAttributes : uint
        {
            Normal = 0x00000080,
            Overlapped = 0x40000000
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern SafeFileHandle CreateFile(string fileName, EFileAccess fileAccess, EFileShare fileShare, IntPtr securityAttributes,
            ECreationDisposition creationDisposition, EFileAttributes flagsAndAttributes, IntPtr templateFile);

        #endregion

        private readonly NativeMessageBroker nativeBroker;
        private readonly DeviceNotificationHandler notificationHandler;

        protected BaseUsbClient(NativeMessageBroker nativeBroker, DeviceInformation deviceInfo)
        {
            // The device is opened and its notifications matched by path.
            if (string.IsNullOrEmpty(deviceInfo.DevicePath))
            {
                throw new ArgumentException("Device path must not be empty!");
            }

            DevicePath = deviceInfo.DevicePath;
            this.nativeBroker = nativeBroker;

            notificationHandler = new DeviceNotificationHandler(deviceInfo.InterfaceClassGuid);
            notificationHandler.Arrival += Device_Arrival;
            notificationHandler.Removal += Device_Removal;

            // The broker holds the handler from construction on; Dispose unregisters it.
            nativeBroker.Register(notificationHandler);
        }

        ~BaseUsbClient()
        {
            Dispose(false);
        }

        public string DevicePath { get; private set; }

        /// <summary>
        /// Messages that replace the system text of Win32 error codes in exceptions.
        /// </summary>
        protected abstract Dictionary<uint, string> CustomErrorCodes { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                notificationHandler.Arrival -= Device_Arrival;
                notificationHandler.Removal -= Device_Removal;
            }

            nativeBroker.Unregister(notificationHandler);
        }

        protected UsbException CreateException(string message, int errorCode)
        {
            return new UsbException(message, errorCode, CustomErrorCodes);
        }

        /// <summary>
        /// Reads into pBuffer; with pOverlapped the read may complete later on the bound handle.
        /// </summary>
        protected abstract unsafe bool Read(byte* pBuffer, uint size, out uint bytesRead, NativeOverlapped* pOverlapped);

        /// <summary>
        /// Writes synchronously.
        /// </summary>
        protected abstract unsafe bool Write(byte* pBuffer, uint size, out uint bytesWritten);

        protected override unsafe void Write(byte[] buffer, int offset, int count)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Not connected");
            }

            uint bytesWritten;

            fixed (byte* pBuffer = buffer)
            {
                if (!Write(pBuffer + offset, (uint)count, out bytesWritten))
                {
                    throw CreateException("Failed to write", Marshal.GetLastWin32Error());
                }
            }
        }

        #region Receive

        /// <summary>
        /// Posts one overlapped read. Its completion raises DataReceived and posts the next one, so
        /// one read is pending while connected.
        /// </summary>
        protected unsafe void BeginReceive()
        {
            var buffer = new byte[RECEIVE_BUFFER_SIZE];
            var asyncResult = new UsbAsyncResult(Receive_Completed, buffer);
            // Pack pins the buffer until Overlapped.Free.
            NativeOverlapped* pOverlapped = new Overlapped(0, 0, IntPtr.Zero, asyncResult).Pack(Read_Completed, buffer);

            try
            {
                uint bytesRead;

                fixed (byte* pBuffer = buffer)
                {
                    // A read that finishes at once still posts its completion to the bound
                    // handle, so only a failure is handled here.
                    if (!Read(pBuffer, (uint)buffer.Length, out bytesRead, pOverlapped))
                    {
                        int errorCode = Marshal.GetLastWin32Error();

                        if (errorCode != ERROR_IO_PENDING)
                        {
                            Overlapped.Free(pOverlapped);
                            asyncResult.PostCompletion(0, CreateException("Failed to read", errorCode), true, false);
                        }
                    }
                }
            }
            catch
            {
                Overlapped.Free(pOverlapped);
                throw;
            }
        }

        private unsafe void Read_Completed(uint errorCode, uint numBytes, NativeOverlapped* pOverlapped)
        {
            var asyncResult = (UsbAsyncResult)Overlapped.Unpack(pOverlapped).AsyncResult;
            Overlapped.Free(pOverlapped);

            // A pipe transfer timeout (WinUSB) only means that nothing arrived in time.
            var exception = (errorCode == 0 || errorCode == ERROR_SEM_TIMEOUT) ? null : CreateException("Failed to read", (int)errorCode);
            asyncResult.PostCompletion((int)numBytes, exception, false, true);
        }

        /// <summary>
        /// A read error on an open device (such as its removal) drops the link and raises
        /// ConnectionLost. After Disconnect the aborted read ends the loop silently.
        /// </summary>
        private void Receive_Completed(IAsyncResult result)
        {
            var asyncResult = (UsbAsyncResult)result;

            try
            {
                if (!IsConnected)
                {
                    return;
                }

                if (asyncResult.Exception != null)
                {
                    throw asyncResult.Exception;
                }

                if (asyncResult.BytesTransferred > 0)
                {
                    var data = new byte[asyncResult.BytesTransferred];
                    Array.Copy((byte[])asyncResult.AsyncState, data, data.Length);

                    try
                    {
                        OnDataReceived(data);
                    }
                    catch (Exception e)
                    {
                        // A failing handler does not end the loop.
                        logger.Error("Failed to handle received data", e);
                    }
                }

                BeginReceive();
            }
            catch (Exception e)
            {
                if (IsConnected)
                {
                    logger.Error("Failed to receive", e);
                    Disconnect();
                    OnConnectionLost();
                }
            }
            finally
            {
                asyncResult.Dispose();
            }
        }

        #endregion

        #region Device Notification

        private void Device_Arrival(object sender, DeviceNotificationEventArgs e)
        {
            if (string.Equals(e.DevicePath, DevicePath, StringComparison.OrdinalIgnoreCase))
            {
                logger.DebugFormat("New device detected! (path={0})", e.DevicePath);

                OnDeviceAttached();
            }
        }

        private void Device_Removal(object sender, DeviceNotificationEventArgs e)
        {
            if (string.Equals(e.DevicePath, DevicePath, StringComparison.OrdinalIgnoreCase))
            {
                logger.DebugFormat("Device removed! (path={0})", e.DevicePath);

                OnDeviceRemoved();
            }
        }

        #endregion
    }
}
