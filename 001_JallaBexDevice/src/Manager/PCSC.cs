#region Using Directives

using Microsoft.Win32;

using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Smartcard;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;

#endregion

namespace JallaBex.Device.Manager {
    public static class PCSC {
        #region Client Definition 

        [StructLayout(LayoutKind.Sequential,CharSet = CharSet.Auto)]
        private struct SCARD_IO_REQUEST {
            public uint Protocol;
            public uint PciLength;
        }

        [StructLayout(LayoutKind.Sequential,CharSet = CharSet.Auto)]
        private struct SCARD_READERSTATE {
            #region Public Data Members

            [MarshalAs(UnmanagedType.LPTStr)]
            public string Reader;
            /// <summary>
            ///     User-supplied data
            /// </summary>
            public IntPtr UserData;
            /// <summary>
            ///     Current reader state
            /// </summary>
            public uint CurrentState;
            /// <summary>
            ///     Reader state after state change
            /// </summary>
            public uint EventState;
            /// <summary>
            ///     Number of bytes in ATR string
            /// </summary>
            public int Atr;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37)]
            public byte[] AtrBytes;

            #endregion
        }

        public class Client : IDisposable {
            #region Private members

            private readonly ILog logger;
            private readonly NativeMessageBroker nativeBroker;
            private readonly DeviceNotificationHandler notificationHandler;
            private readonly DeviceInformation deviceInformation;
            private IntPtr hCard = IntPtr.Zero;
            private IntPtr hContext = IntPtr.Zero;
            private uint protocol;
            private const int STATUS_TIMEOUT = 250;
            // Largest response APDU: 65536 data bytes of an extended-length response plus the
            // two status bytes.
            private const int MAX_RESPONSE_LENGTH = 65538;
            private CancellationTokenSource TokenSource;

            #endregion

            #region Constructor
            public Client(NativeMessageBroker nativeBroker, DeviceInformation deviceInfo, long id) {
                // A device path and a friendly name are required. Arrival and removal events are
                // matched by path, and connections are opened by name.
                if (string.IsNullOrEmpty(deviceInfo.DevicePath)) {
                    throw new ArgumentException("Device path must not be empty!");
                }
                if (string.IsNullOrEmpty(deviceInfo.FriendlyName)) {
                    throw new ArgumentException("Device name must not be empty!");
                }
                logger = LogFactory.CreateDefault().Name.AddProperty("id", id.ToString()).CreateLogger(GetType());
                deviceInformation = deviceInfo;
                this.nativeBroker = nativeBroker;
                // Notifications are registered in the constructor, so reader attach and remove
                // events flow before Open is ever called.
                notificationHandler = CreateDeviceNotificationHandler(deviceInfo);
                RegisterDeviceNotificationHandler();
            }

            /// <summary>
            /// The finalizer still unregisters from the broker. Event handlers are detached only by
            /// an explicit Dispose.
            /// </summary>
            ~Client() {
                Dispose(false);
            }
            #endregion

            #region Disposable implementation 

            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Handlers are detached only on explicit disposal. Unregistering from the broker
            /// happens on both paths.
            /// </summary>
            protected virtual void Dispose(bool disposing) {
                if (disposing) {
                    notificationHandler.Arrival -= Device_Arrival;
                    notificationHandler.Removal -= Device_Removal;
                }
                nativeBroker.Unregister(notificationHandler);
            }

            #endregion

            #region Public Properties

            /// <summary>
            /// A connection counts only while both handles are set and the resource manager still
            /// accepts the context.
            /// </summary>
            public bool IsConnected =>
                hCard != IntPtr.Zero &&
                hContext != IntPtr.Zero &&
                SCardIsValidContext(hContext) == SCARD_S_SUCCESS;

            public string DevicePath => deviceInformation.DevicePath;

            public Version DeviceRevision {
                get {
                    // Byte 0 gives the major number. Byte 1 holds two BCD digits, so 0x45 gives
                    // minor 4 and subminor 5.
                    var revisionBytes = (Bcd)BigEndianConverter.GetBytes(deviceInformation.RevisionNumber);
                    var bcdByte = BigEndianConverter.ToByte(revisionBytes, 0);
                    var bcdMinor = ((revisionBytes[1] >> 4) & 0xF);
                    var bcdSubminor = ((revisionBytes[1]) & 0xF);
                    return new Version(bcdByte, bcdMinor, bcdSubminor);
                }
            }

            public string ReaderName => deviceInformation.FriendlyName;

            public string SerialNumber => deviceInformation.SerialNumber;

            public ushort VID => deviceInformation.VID;

            public ushort PID => deviceInformation.PID;
            #endregion

            #region Public Events

            public event EventHandler DeviceAttached;

            public event EventHandler DeviceRemoved;

            public event HandledEventHandler CardDetected;

            public event HandledEventHandler CardLost;

            #endregion

            #region Auxiliary

            private void OnDeviceAttached() {
                DeviceAttached?.Invoke(this, EventArgs.Empty);
            }

            private void OnDeviceRemoved() {
                DeviceRemoved?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// The card is connected in shared mode only when someone listens. Handlers can then
            /// talk to the card straight away through Send or GetAttribute.
            /// </summary>
            private void OnCardDetected(string reader) {
                if (CardDetected != null) {
                    Connect(reader, SCARD_SHARE_SHARED);
                    CardDetected(this, new HandledEventArgs());
                }
            }

            /// <summary>
            /// The connection is closed before CardLost is raised, so handlers see the client as
            /// disconnected.
            /// </summary>
            private void OnCardLost(string reader) {
                if (IsConnected) {
                    Disconnect();
                }
                CardLost?.Invoke(this, new HandledEventArgs());
            }

            #endregion

            #region Public methods

            /// <summary>
            /// Drivers running under WUDFRd keep their setting in a subkey of the device key. Other
            /// drivers keep it in the device key itself.
            /// </summary>
            public void EnsureEscapeCommandEnabled() {
                using (var componentKey = deviceInformation.OpenDeviceRegistryKey()) {
                    if (string.Equals(deviceInformation.Service, "WUDFRd", StringComparison.OrdinalIgnoreCase)) {
                        using (var driverKey = componentKey.CreateSubKey("WUDFUsbccidDriver")) {
                            EnableEscapeCommand(driverKey);
                        }
                    } else {
                        EnableEscapeCommand(componentKey);
                    }
                }
            }

            /// <summary>
            /// Gets the attribute for active smartcard.
            /// Reader must be connected to a smartcard.
            /// </summary>
            /// <param name="attribute">Identifier for the attribute to get.</param>
            /// <returns>The attribute information.</returns>
            public byte[] GetAttribute(Attributes attribute) {
                var disconnectAfter = false;
                if (!IsConnected) {
                    logger.Warn("Not connected! Connecting using direct mode...");
                    // With no card connection, direct mode is used so the reader itself can be
                    // queried without a card. disconnectAfter makes sure that temporary connection
                    // is closed again in the finally block.
                    Connect(ReaderName, SCARD_SHARE_DIRECT); // Always use direct mode for utility commands
                    disconnectAfter = true;
                }
                if (logger.IsVerboseEnabled()) {
                    logger.VerboseFormat("Reading attribute 0x{0:X8}", attribute.Id);
                }
                try {
                    uint pcbAttrLen;
                    // Retrieve the required length before call the SCardGetAttrib
                    var resultCode = SCardGetAttrib(hCard, attribute.Id, null, out pcbAttrLen);
                    if (resultCode != SCARD_S_SUCCESS) {
                        throw new Win32Exception($"SCardGetAttrib failed! (result=0x{resultCode:X8})");
                    }
                    var attrBuffer = new byte[pcbAttrLen];
                    // Retrieve actual attribute
                    resultCode = SCardGetAttrib(hCard, attribute.Id, attrBuffer, out pcbAttrLen);
                    if (resultCode != SCARD_S_SUCCESS) {
                        throw new Win32Exception($"SCardGetAttrib failed! (result=0x{resultCode:X8})");
                    }
                    // The second call may report fewer bytes than the first one did, so only the
                    // reported length is copied out.
                    var result = new byte[pcbAttrLen];
                    Array.Copy(attrBuffer, result, pcbAttrLen);
                    if (logger.IsVerboseEnabled()) {
                        logger.Verbose("<< " + result.ToHexString(string.Empty, " "));
                    }
                    return result;
                }
                finally {
                    if (disconnectAfter) {
                        Disconnect();
                    }
                }
            }

            /// <summary>
            /// Sets the attribute for active smartcard.
            /// Reader must be connected to smartcard.
            /// </summary>
            /// <param name="attribute">Identifier for the attribute to set.</param>
            /// <param name="value">Information to be sent to the smartcard.</param>
            public void SetAttribute(Attributes attribute, byte[] value) {
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                if (value.Length == 0) {
                    throw new ArgumentException("Value is empty!", "value");
                }
                var disconnectAfter = false;
                if (!IsConnected) {
                    logger.Warn("Not connected! Connecting using direct mode...");
                    Connect(ReaderName, SCARD_SHARE_DIRECT); // Always use direct mode for utility commands
                    disconnectAfter = true;
                }
                if (logger.IsVerboseEnabled()) {
                    logger.VerboseFormat("Writing attribute 0x{0:X8}", attribute.Id);
                    logger.Verbose(">> " + value.ToHexString(string.Empty, " "));
                }
                try {
                    var resultCode = SCardSetAttrib(hCard, attribute.Id, value, (uint)value.Length);
                    if (resultCode != SCARD_S_SUCCESS) {
                        throw new Win32Exception($"SCardSetAttrib failed! (result=0x{resultCode:X8})");
                    }
                }
                finally {
                    if (disconnectAfter) {
                        Disconnect();
                    }
                }
            }

            /// <summary>
            /// Performs a piece of simple control operation on the provided control code.
            /// </summary>
            /// <param name="command">The simple control operation to be performed.</param>
            public void Execute(ControlCommand command) {
                var disconnectAfter = false;
                if (!IsConnected) {
                    logger.Warn("Not connected! Connecting using direct mode...");
                    Connect(ReaderName, SCARD_SHARE_DIRECT); // Always use direct mode for utility commands
                    disconnectAfter = true;
                }
                if (logger.IsVerboseEnabled()) {
                    logger.VerboseFormat("Executing operation for control code 0x{0:X8}", command.Code);
                    if (command.InputBufferSize > 0) {
                        logger.Verbose(">> " + command.InputBuffer.ToHexString(string.Empty, " "));
                    }
                }
                try {
                    uint returnLength;
                    var resultCode = SCardControl(
                        hCard,
                        command.Code,
                        command.InputBuffer,
                        command.InputBufferSize,
                        command.OutputBuffer,
                        command.OutputBufferSize,
                        out returnLength);
                    // An insufficient-buffer result is not an error here. It is handled below by
                    // enlarging the output buffer and calling again.
                    if ((resultCode != SCARD_S_SUCCESS) && (resultCode != SCARD_E_INSUFFICIENT_BUFFER)) {
                        throw new Win32Exception($"SCardControl failed! (result=0x{resultCode:X8})");
                    }
                    if (command.OutputBuffer != null) {
                        // The output buffer is grown to the length the driver reported and the
                        // command is sent a second time. A second failure of any kind throws.
                        if ((resultCode == SCARD_E_INSUFFICIENT_BUFFER) || (returnLength > command.OutputBufferSize)) {
                            command.ResizeOutputBuffer(returnLength);
                            resultCode = SCardControl(
                                hCard,
                                command.Code,
                                command.InputBuffer,
                                command.InputBufferSize,
                                command.OutputBuffer,
                                command.OutputBufferSize,
                                out returnLength);
                            if (resultCode != SCARD_S_SUCCESS) {
                                throw new Win32Exception($"SCardControl failed! (result=0x{resultCode:X8})");
                            }
                        }
                        // The output buffer is shrunk to the bytes actually returned, so callers
                        // see no trailing unused space.
                        if (command.OutputBufferSize > returnLength) {
                            command.ResizeOutputBuffer(returnLength);
                        }
                    }
                    if (logger.IsVerboseEnabled() && command.OutputBufferSize > 0) {
                        logger.Verbose("<< " + command.OutputBuffer.ToHexString(string.Empty, " "));
                    }
                }
                finally {
                    if (disconnectAfter) {
                        Disconnect();
                    }
                }
            }

            /// <summary>
            /// Sends an APDU to the smartcard and returns its response.
            /// </summary>
            /// <param name="command">The ApduCommand to be sent to the smartcard.</param>
            /// <returns>The smartcard's response.</returns>
            public byte[] Send(ApduCommand command) {
                // A command with class byte 0xFF is addressed to the reader rather than the card.
                // Without a connection it is sent as a control command through Execute, which
                // opens a temporary direct connection.
                if (!IsConnected && (command.CLA == 0xFF)) {
                    var utilityCommand = new ControlCommand(command);
                    Execute(utilityCommand);
                    return utilityCommand.OutputBuffer;
                }
                if (!IsConnected) {
                    throw new InvalidOperationException("Not connected!");
                }
                var request = command.Data;
                var ioSendRequest = new SCARD_IO_REQUEST();
                // PciLength must hold the size of the whole structure. Two uint fields give 8
                // bytes.
                ioSendRequest.PciLength = (uint)Marshal.SizeOf(ioSendRequest);
                // The protocol negotiated by SCardConnect (T=0 or T=1) must be used for sending,
                // or the transmit call fails.
                ioSendRequest.Protocol = protocol;
                if (logger.IsVerboseEnabled()) {
                    logger.Verbose("Sending protocol request...");
                    logger.Verbose(">> " + request.ToHexString(string.Empty, " "));
                }
                // The command is transmitted once, with a response buffer large enough for any
                // response, so the card receives it only once.
                var responseBuffer = new byte[MAX_RESPONSE_LENGTH];
                uint bufferSize = (uint)responseBuffer.Length;
                var resultCode = SCardTransmit(
                    hCard,
                    ref ioSendRequest,
                    request,
                    (uint)request.Length,
                    IntPtr.Zero,
                    responseBuffer,
                    ref bufferSize);
                if (resultCode != SCARD_S_SUCCESS) {
                    throw new Win32Exception($"SCardTransmit failed! (result=0x{resultCode:X8})");
                }
                // Only the reported response length is returned.
                var result = new byte[bufferSize];
                Array.Copy(responseBuffer, result, bufferSize);
                if (logger.IsVerboseEnabled()) {
                    logger.Verbose("<< " + result.ToHexString(string.Empty, " "));
                }
                return result;
            }

            /// <summary>
            /// Establishes detection of smartcards for a client's reader.
            /// Reader must be disconnected.
            /// </summary>
            public Task StartDetection() {
                // Each start creates a new token source. StopDetection cancels whichever one was
                // created last.
                TokenSource = new CancellationTokenSource();
                var detectionToken = TokenSource.Token;

                return Task.Factory.StartNew(
                    () => {
                        // This local context hides the field of the same name. Detection waits on
                        // its own context, separate from the one Connect opens and Disconnect
                        // releases, so connecting or disconnecting a card never ends the wait
                        // loop.
                        var hContext = IntPtr.Zero;
                        var resultCode = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
                        if (resultCode != SCARD_S_SUCCESS) {
                            throw new Win32Exception($"SCardEstablishContext failed! (result=0x{resultCode:X8})");
                        }
                        var readerState = new SCARD_READERSTATE[1];
                        // UNAWARE makes the first call return at once with the reader's real
                        // state. A card already lying on the reader at start-up is then reported
                        // as detected, because the current state does not yet include PRESENT.
                        readerState[0].CurrentState = SCARD_STATE_UNAWARE;
                        readerState[0].Reader = ReaderName;
                        try {
                            while (!detectionToken.IsCancellationRequested) {
                                // The 250 ms timeout sets how often the cancellation token is
                                // checked. StopDetection therefore takes effect within about a
                                // quarter of a second, even when no reader event arrives.
                                if ((resultCode = SCardGetStatusChange(hContext, STATUS_TIMEOUT, readerState, readerState.Length)) == SCARD_S_SUCCESS) {
                                    for (var i = 0; i < readerState.Length; i++) {
                                        var eventState = readerState[i].EventState;
                                        var currentState = readerState[i].CurrentState;
                                        var reader = readerState[i].Reader;

                                        // Only entries flagged CHANGED are examined. The state is
                                        // still copied back below for every entry.
                                        if ((eventState & SCARD_STATE_CHANGED) == SCARD_STATE_CHANGED) {
                                            // Errors from connecting or from event handlers are
                                            // logged here, so one bad card does not stop detection
                                            // for later cards.
                                            try {
                                                if (((eventState & SCARD_STATE_PRESENT) == SCARD_STATE_PRESENT) &&
                                                    ((currentState & SCARD_STATE_PRESENT) != SCARD_STATE_PRESENT)) {
                                                    OnCardDetected(reader);
                                                }
                                                else if ((eventState & SCARD_STATE_ATRMATCH) == SCARD_STATE_ATRMATCH) {
                                                    OnCardDetected(reader);
                                                }
                                                else if (((eventState & SCARD_STATE_EMPTY) == SCARD_STATE_EMPTY) &&
                                                    ((currentState & SCARD_STATE_PRESENT) == SCARD_STATE_PRESENT)) {
                                                    OnCardLost(reader);
                                                }
                                            }
                                            catch (Exception ex) {
                                                logger.Error("Error processing event!", ex);
                                            }
                                        }
                                        readerState[i].CurrentState = eventState;
                                    }
                                }
                                else {
                                    // A stopped smart card service, or no reader at all, ends the
                                    // loop by throwing. The task then faults, and the continuation
                                    // set up in Open logs the error and reports the connection as
                                    // lost.
                                    if ((resultCode == SCARD_E_SERVICE_STOPPED) || (resultCode == SCARD_E_NO_READERS_AVAILABLE)) {
                                        throw new Win32Exception($"SCardGetStatusChange failed! (result=0x{resultCode:X8})");
                                    }
                                    // A timeout is the normal result when nothing changed. Any
                                    // other failure is only logged, and only when verbose logging
                                    // is on, and the loop keeps polling.
                                    if (resultCode != SCARD_E_TIMEOUT && logger.IsVerboseEnabled()) {
                                        logger.WarnFormat("SCardGetStatusChange failed! (result=0x{0:X8})", resultCode);
                                    }
                                }
                            }
                        }
                        finally {
                            // The detection context is released on every exit, whether by
                            // cancellation or by an exception. A failed release throws from here,
                            // and that also faults the task.
                            resultCode = SCardReleaseContext(hContext);
                            if (resultCode != SCARD_S_SUCCESS) {
                                throw new Win32Exception($"SCardReleaseContext failed! (result=0x{resultCode:X8})");
                            }
                        }
                    }, detectionToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            /// <summary>
            /// Discontinues the detection of smartcards and disconnects from the reader.
            /// </summary>
            public void StopDetection() {
                // Cancelling only once keeps repeated StopDetection calls from disconnecting
                // twice.
                if ((TokenSource != null) && !TokenSource.IsCancellationRequested) {
                    TokenSource.Cancel();
                    if (IsConnected) {
                        // Disconnect from card attached to reader to
                        // not close connection forcefully
                        Disconnect();
                    }
                }
            }

            #endregion

            #region Device Notification

            private DeviceNotificationHandler CreateDeviceNotificationHandler(DeviceInformation deviceInfo) {
                return new DeviceNotificationHandler(deviceInfo.InterfaceClassGuid);
            }

            private void RegisterDeviceNotificationHandler() {
                notificationHandler.Arrival += Device_Arrival;
                notificationHandler.Removal += Device_Removal;
                nativeBroker.Register(notificationHandler);
            }

            private void Device_Arrival(object sender, DeviceNotificationEventArgs e) {
                if (string.Equals(e.DevicePath, DevicePath, StringComparison.OrdinalIgnoreCase)) {
                    logger.DebugFormat("New device detected! (path={0})", e.DevicePath);
                    OnDeviceAttached();
                }
            }

            private void Device_Removal(object sender, DeviceNotificationEventArgs e) {
                if (string.Equals(e.DevicePath, DevicePath, StringComparison.OrdinalIgnoreCase)) {
                    logger.DebugFormat("Device removed! (path={0})", e.DevicePath);
                    OnDeviceRemoved();
                }
            }
            #endregion

            #region Connection helper methods

            /// <summary>
            /// The context opened here is stored in the field, and Disconnect later releases it.
            /// </summary>
            private void Connect(string reader, uint shareMode) {
                EstablishContext();
                // Direct mode talks to the reader and needs no card, so no protocol is requested.
                // The shared mode used for cards accepts T=0 or T=1.
                var preferedProtocol = shareMode == SCARD_SHARE_DIRECT ? SCARD_PROTOCOL_UNDEFINED : SCARD_PROTOCOL_Tx; // T0 or T1 only for anything but direct mode
                var resultCode = SCardConnect(hContext, reader, shareMode, preferedProtocol, out hCard, out protocol);
                if (resultCode != SCARD_S_SUCCESS) {
                    throw new Win32Exception($"SCardConnect failed! (result=0x{resultCode:X8})");
                }
                if (logger.IsVerboseEnabled()) {
                    logger.DebugFormat("Connected! (mode=0x{0:X2}, protocol=0x{1:X8})", shareMode, protocol);
                }

            }

            /// <summary>
            /// The card is unpowered on disconnect. The finally block clears the handle and
            /// protocol and releases the context even when SCardDisconnect fails, so IsConnected
            /// turns false either way.
            /// </summary>
            private void Disconnect() {
                if (IsConnected) {
                    try {
                        var resultCode = SCardDisconnect(hCard, SCARD_UNPOWER_CARD);
                        if (resultCode != SCARD_S_SUCCESS) {
                            throw new Win32Exception($"SCardDisconnect failed! (result=0x{resultCode:X8})");
                        }
                        if (logger.IsVerboseEnabled()) {
                            logger.Debug("Disconnected!");
                        }
                    }
                    finally {
                        protocol = SCARD_PROTOCOL_UNDEFINED;
                        hCard = IntPtr.Zero;
                        ReleaseContext();
                    }
                }
            }

            private void EnableEscapeCommand(RegistryKey registryKey) {
                int value;
                // The registry is written only when the value is not already 1, so the warning
                // about a reboot appears once per change.
                if (registryKey.TryGetValue(ESCAPE_COMMAND_ENABLE, out value) && (value == 1)) {
                    return;
                }
                registryKey.SetValue(ESCAPE_COMMAND_ENABLE, 1, RegistryValueKind.DWord);
                // The driver reads this value only at start, which is why the change needs a
                // reboot before it takes effect.
                logger.WarnFormat("Escape command enabled (service={0}, key={1}), computer must be rebooted to take effect!", deviceInformation.Service, registryKey.Name);
            }

            private void EstablishContext() {
                var resultCode = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (resultCode != SCARD_S_SUCCESS) {
                    throw new Win32Exception($"SCardEstablishContext failed! (result=0x{resultCode:X8})");
                }
            }

            /// <summary>
            /// The context field is cleared only after a successful release. An invalid context is
            /// left as it is.
            /// </summary>
            private void ReleaseContext() {
                if (SCardIsValidContext(hContext) == SCARD_S_SUCCESS) {
                    var resultCode = SCardReleaseContext(hContext);
                    if (resultCode != SCARD_S_SUCCESS) {
                        throw new Win32Exception($"SCardReleaseContext failed! (result=0x{resultCode:X8})");
                    }
                    hContext = IntPtr.Zero;
                }
            }
            #endregion

            #region Native definitions

            /// <summary>
            /// Gets connection info about a reader.
            /// </summary>
            /// <param name="hCard">Card handle.</param>
            /// <param name="dwAttrId">Attribute identifier.</param>
            /// <param name="pbAttr">Variable to receive the attribute data.</param>
            /// <param name="pcbAttrLen">Variable to store the length of attribute.</param>
            /// <returns>
            ///     <list type="bullet">
            ///         <item>
            ///             <description>E_INSUFFICIENT_BUFFER -  buffer is too small.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_HANDLE - handle is invalid.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_PARAMETER - wrong attribute identifier.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_VALUE - wrong parameter value.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_NOT_TRANSACTED - data exchange not successfull.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_READER_UNAVAILABLE - the reader has been disconnected.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_READER_UNSUPPORTED - the specified attribute is not supported.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_UNEXPECTED - an unexpected card error occured.</description>
            ///         </item>
            ///         <item>
            ///             <description>S_SUCCESS - no error encountered.</description>
            ///         </item>
            ///     </list>
            /// </returns>
            [DllImport("winscard.dll", SetLastError = true)]
            private static extern uint SCardGetAttrib(
                IntPtr hCard,
                uint dwAttrId,
                [Out] byte[] pbAttr,
                out uint pcbAttrLen);

            /// <summary>
            /// Sends a command directly to a reader using intermediate device driver.
            /// Mainly used to send pass-through commands.
            /// Reader must be connected to perform command when card is inside.
            /// </summary>
            /// <param name="hCard">Card handle.</param>
            /// <param name="dwControlCode">Command code.</param>
            /// <param name="lpInBuffer">Input buffer.</param>
            /// <param name="cbInBufferSize">Number of bytes in the input buffer.</param>
            /// <param name="lpOutBuffer">Output buffer.</param>
            /// <param name="cbOutBufferSize">Number of bytes in the output buffer.</param>
            /// <param name="lpBytesReturned">Variable to store the number of bytes returned.</param>
            /// <returns>
            ///     <list type="bullet">
            ///         <item>
            ///             <description>E_INSUFFICIENT_BUFFER - the buffer is still too small.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_HANDLE - handle is invalid.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_PARAMETER - code is invalid.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_VALUE - wrong parameter value.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_READER_UNAVAILABLE - the reader has been disconnected.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_SERVICE_STOPPED - Remote Registry service has been stopped.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_UNSUPPORTED_FEATURE - command not supported.</description>
            ///         </item>
            ///     </list>
            /// </returns>
            [DllImport("winscard.dll", SetLastError = true)]
            private static extern uint SCardControl(
                IntPtr hCard,
                uint dwControlCode,
                [In] byte[] lpInBuffer,
                uint cbInBufferSize,
                [Out] byte[] lpOutBuffer,
                uint cbOutBufferSize,
                out uint lpBytesReturned);

            /// <summary>
            /// Retrieves information about the changed status of the smartcard connected to the specified reader.
            /// </summary>
            /// <param name="hContext">Resource Manager context.</param>
            /// <param name="dwTimeout">Timeout (milliseconds to wait for the action).</param>
            /// <param name="rgReaderStates">SCARD_READERSTATE structure.</param>
            /// <param name="cReaders">Number of readers.</param>
            /// <returns>The status of the smartcard connected to the specified reader.</returns>
            [DllImport("winscard.dll", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern uint SCardGetStatusChange(
                IntPtr hContext,
                int dwTimeout,
                [In] [Out] SCARD_READERSTATE[] rgReaderStates,
                int cReaders);

            /// <summary>
            /// Connects to the smartcard inside the specified reader and returns attributes, protocol information.
            /// </summary>
            /// <param name="hContext">Resource Manager context.</param>
            /// <param name="szReader">Friendly name of the reader to connect.</param>
            /// <param name="dwShareMode">Share mode of the connection to the smartcard.</param>
            /// <param name="dwPreferedProtocols">Preferred protocols of the connection to the smartcard.</param>
            /// <param name="phCard">Handle for the smartcard.</param>
            /// <param name="pdwActiveProtocol">
            ///     Active protocol (will be one of the values specified by the dwPreferedProtocols
            ///     PCSC_SCARD_PROTOCOL_XXX constants, or PCSC_SCARD_PROTOCOL_UNDEFINED)
            /// </param>
            /// <returns>No error or error codes.</returns>
            [DllImport("winscard.dll", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern uint SCardConnect(
                IntPtr hContext,
                [MarshalAs(UnmanagedType.LPTStr)] string szReader,
                uint dwShareMode,
                uint dwPreferedProtocols,
                out IntPtr phCard,
                out uint pdwActiveProtocol);

            /// <summary>
            /// Terminates the connection between a smartcard reader and a configured image.
            /// </summary>
            /// <param name="hCard">Handle for the connection to the specified smartcard reader.</param>
            /// <param name="dwDisposition">Action to take on the smartcard (e.g. eject, reset...)</param>
            /// <returns>Handle to the connection between a smartcard reader and a configured image.</returns>
            [DllImport("winscard.dll", SetLastError = true)]
            private static extern uint SCardDisconnect(IntPtr hCard, uint dwDisposition);

            /// <summary>
            /// Places a new value for a given attribute identifier in the specified locator.
            /// </summary>
            /// <param name="hCard">Card handle.</param>
            /// <param name="dwAttrId">Attribute to set.</param>
            /// <param name="pbAttr">Set Attribute value.</param>
            /// <param name="cbAttrLen">Variable to receive the length of attribute.</param>
            /// <returns>
            ///     <list type="bullet">
            ///         <item>
            ///             <description>E_INVALID_HANDLE - smartcard handle is invalid.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_PARAMETER - attribute identifier is invalid.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_VALUE - wrong parameter value.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_NOT_TRANSACTED - attribute read or write operation failed.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_READER_UNAVAILABLE - the reader has been disconnected.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_READER_UNSUPPORTED - the specified attribute is not supported.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_UNEXPECTED - card could not be accessed.</description>
            ///         </item>
            ///         <item>
            ///             <description>S_SUCCESS - no error was encountered.</description>
            ///         </item>
            ///     </list>
            /// </returns>
            [DllImport("winscard.dll", SetLastError = true)]
            private static extern uint SCardSetAttrib(
                IntPtr hCard,
                uint dwAttrId,
                [In] byte[] pbAttr,
                uint cbAttrLen);

            /// <summary>
            /// Sends a command to the smartcard and receives its response.
            /// </summary>
            /// <param name="hCard">Card handle.</param>
            /// <param name="pioSendPci">Pointer to the protocol header structure for the instruction.</param>
            /// <param name="pbSendBuffer">Actual command to be sent.</param>
            /// <param name="cbSendLength">Length, in bytes, of the command.</param>
            /// <param name="pioRecvPci">Pointer to the protocol header structure for the instruction.</param>
            /// <param name="pbRecvBuffer">Buffer to store the received command.</param>
            /// <param name="pcbRecvLength">Length of response buffer.</param>
            /// <returns>
            ///     <list type="bullet">
            ///         <item>
            ///             <description>E_INSUFFICIENT_BUFFER - buffer not large enough.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_HANDLE - data block size is too small or too large.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_INVALID_VALUE - protocol handle is invalid.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_NOT_TRANSACTED - data exchange not successfull.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_PCI_TOO_SMALL - protocol header structure not large enough.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_READER_UNAVAILABLE - the reader has been disconnected.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_SERVICE_STOPPED - Remote Registry service has stopped.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_SHARING_VIOLATION - smartcard cannot be accessed.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_UNEXPECTED - card absent or reset.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_UNKNOWN_CARD - bad ATR.</description>
            ///         </item>
            ///         <item>
            ///             <description>E_UNSUPPORTED_FEATURE - protocole not supported.</description>
            ///         </item>
            ///         <item>
            ///             <description>W_REMOVED_CARD - smartcard has been removed.</description>
            ///         </item>
            ///         <item>
            ///             <description>W_RESET_CARD - smartcard has been reset.</description>
            ///         </item>
            ///         <item>
            ///             <description>W_UNPOWERED_CARD - smartcard has been unpowered.</description>
            ///         </item>
            ///         <item>
            ///             <description>W_UNRESPONSIVE_CARD - smartcard not responding.</description>
            ///         </item>
            ///         <item>
            ///             <description>W_UNSUPPORTED_CARD - smartcard not supported.</description>
            ///         </item>
            ///     </list>
            /// </returns>
            [DllImport("winscard.dll", SetLastError = true)]
            private static extern uint SCardTransmit(
                IntPtr hCard,
                [In] ref SCARD_IO_REQUEST pioSendPci,
                [In] byte[] pbSendBuffer,
                uint cbSendLength,
                IntPtr pioRecvPci,
                [Out] byte[] pbRecvBuffer,
                ref uint pcbRecvLength);

            /// <summary>
            /// Establish a communication context between application and resource manager.
            /// </summary>
            /// <param name="dwScope">Context scope.</param>
            /// <param name="pvReserved1">Reserved.</param>
            /// <param name="pvReserved2">Reserved.</param>
            /// <param name="phContext">Resource Manager context.</param>
            /// <returns>The status of the resource manager context.</returns>
            [DllImport("winscard.dll", SetLastError = true)]
            private static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

            /// <summary>
            /// Releases a communication context to a resource manager.
            /// </summary>
            /// <param name="hContext">Resource Manager context.</param>
            /// <returns>Status of the resource manager context.</returns>
            [DllImport("winscard.dll", SetLastError = true)]
            private static extern uint SCardReleaseContext(IntPtr hContext);

            /// <summary>
            /// Checks whether the context handles is valid.
            /// </summary>
            /// <param name="hContext">Resource Manager context.</param>
            /// <returns>Status of the resource manager context.</returns>
            [DllImport("winscard.dll", SetLastError = true)]
            private static extern uint SCardIsValidContext(IntPtr hContext);

            #region Native constants

            private const string ESCAPE_COMMAND_ENABLE = "EscapeCommandEnable";

            private const uint SCARD_S_SUCCESS = 0x00000000;
            private const uint SCARD_E_INSUFFICIENT_BUFFER = 0x80100008;
            private const uint SCARD_E_TIMEOUT = 0x8010000A;
            private const uint SCARD_E_READER_UNAVAILABLE = 0x80100017;
            private const uint SCARD_E_SERVICE_STOPPED = 0x8010001E;
            private const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;
            private const uint SCARD_W_REMOVED = 0x80100069;
            private const uint SCARD_W_UNSUPPORTED_CARD = 0x80100065;

            // PCSC_SCardGetStatusChange state values
            private const uint SCARD_STATE_UNAWARE = 0x00000000;
            private const uint SCARD_STATE_IGNORE = 0x00000001;
            private const uint SCARD_STATE_CHANGED = 0x00000002;
            private const uint SCARD_STATE_UNKNOWN = 0x00000004;
            private const uint SCARD_STATE_UNAVAILABLE = 0x00000008;
            private const uint SCARD_STATE_EMPTY = 0x00000010;
            private const uint SCARD_STATE_PRESENT = 0x00000020;
            private const uint SCARD_STATE_ATRMATCH = 0x00000040;
            private const uint SCARD_STATE_EXCLUSIVE = 0x00000080;
            private const uint SCARD_STATE_INUSE = 0x00000100;
            private const uint SCARD_STATE_MUTE = 0x00000200;
            private const uint SCARD_STATE_UNPOWERED = 0x00000400;

            // PCSC_SCardConnect PCSC_SCARD_SHARE_XXXX values
            private const uint SCARD_SHARE_EXCLUSIVE = 0x00000001;
            private const uint SCARD_SHARE_SHARED = 0x00000002;
            private const uint SCARD_SHARE_DIRECT = 0x00000003;

            // SCardDisconnect action xxxx values
            private const uint SCARD_LEAVE_CARD = 0x00000000;
            private const uint SCARD_RESET_CARD = 0x00000001;
            private const uint SCARD_UNPOWER_CARD = 0x00000002;
            private const uint SCARD_EJECT_CARD = 0x00000003;

            // PCSC_SCardEstablishContext scope xxxx values
            private const uint SCARD_SCOPE_USER = 0x00000000;
            private const uint SCARD_SCOPE_TERMINAL = 0x00000001;
            private const uint SCARD_SCOPE_SYSTEM = 0x00000002;

            // PCSC_SCardConnect PCSC_SCARD_XXXX_PROTOCOL_XXXX values
            private const uint SCARD_PROTOCOL_UNDEFINED = 0x00000000;
            private const uint SCARD_PROTOCOL_T0 = 0x00000001;
            private const uint SCARD_PROTOCOL_T1 = 0x00000002;
            private const uint SCARD_PROTOCOL_RAW = 0x00010000;
            private const uint SCARD_PROTOCOL_Tx = SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1;

            #endregion

            #endregion

        }
        #endregion

        #region Device Definition 

        [DataContract]
        private class CardIdentificationRequestDto : CardIdentificationEventDto {
            /// <summary>
            /// The server path that card identification requests are posted to.
            /// </summary>
            public override string Url {
                get { return "/rest-api/device/cardreader/identification"; }
            }
        }

        /// <summary>
        /// Base class for PC/SC readers. A card on the reader is turned into a decimal card number
        /// and sent to the server for an access decision.
        /// </summary>
        public abstract class Device : Manager.Device {
            protected readonly PCSC.Client client;
            /// <summary>
            /// When true, the decimal card number keeps its leading zeros.
            /// </summary>
            protected readonly bool leadingZeros;

            private CloseWaitHandle handleShutdown;
            private Task taskDetection;

            public Device(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, PCSC.Client client, long id, string name, int requestTimeout)
                : this(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, false) { }

            public Device(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, PCSC.Client client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout) {
                this.leadingZeros = leadingZeros;
                this.client = client;
                client.DeviceAttached += Client_DeviceAttached;
                client.DeviceRemoved += Client_DeviceRemoved;
            }

            /// <summary>
            /// Escape commands are enabled first, then card events are hooked up, then detection
            /// starts. The continuation runs when detection ends for any reason and closes the
            /// device.
            /// </summary>
            protected override void Open(bool reconnect) {
                client.EnsureEscapeCommandEnabled();
                client.CardDetected += Client_CardDetected;
                taskDetection = client.StartDetection();
                // The continuation runs whether the task completed, faulted or was cancelled.
                taskDetection.ContinueWith((t) => ShutdownDetection(t));
                base.Open(reconnect);
            }

            /// <summary>
            /// The wait handle is created before detection is stopped. The continuation can then
            /// signal it and pass on the reconnect flag.
            /// </summary>
            protected override void Close(bool reconnect) {
                if (taskDetection != null) {
                    handleShutdown = new CloseWaitHandle(reconnect);
                    try {
                        client.StopDetection();
                        // If the detection task has already finished, nothing waits here for the
                        // continuation.
                        if (!taskDetection.IsCompleted) {
                            handleShutdown.WaitOne();
                        }
                    }
                    finally {
                        handleShutdown.Dispose();
                        handleShutdown = null;
                        taskDetection = null;
                    }
                }
            }

            private void Client_DeviceAttached(object sender, EventArgs e) {
                OnArrival();
            }

            private void Client_DeviceRemoved(object sender, EventArgs e) {
                OnRemoval();
            }

            /// <summary>
            /// Runs on the detection thread. Any failure is passed to HandleException, so the
            /// detection loop is not affected.
            /// </summary>
            private void Client_CardDetected(object sender, HandledEventArgs e) {
                try {
                    // A reader that supports ISO 7816 first lets a card-specific handler process
                    // the card, and that handler may mark the event handled. Failures here are
                    // ignored, and the card number path below is used instead.
                    if (this is ISmartcardReader) {
                        try {
                            var attribute = client.GetAttribute(Attributes.SCARD_ATTR_ATR_STRING);
                            var smartcard = ISO7816.CreateInstance<ISmartcard>(attribute, this as ISmartcardReader);
                            smartcard.OnCardDetected(e);
                        }
                        catch (Exception) { }
                    }
                    // The card number is read and checked only when no card-specific handler has
                    // already dealt with the card.
                    if (!e.Handled) {
                        var cardNumber = GetCardUniqueNumber();
                        OnCardNumberDetected(cardNumber);
                    }
                }
                catch (Exception ex) {
                    HandleException("Problem processing card.", ex);
                }
            }

            protected virtual string GetCardUniqueNumber() {
                var command = new Smartcard.GetDataCommand();
                var responseBuffer = client.Send(command);
                // The last two bytes of the response are the status word. 0x9000 means success,
                // and every byte before it is the card's unique number.
                var statusWord = BigEndianConverter.ToUInt16(responseBuffer, responseBuffer.Length - 2);
                if (statusWord != 0x9000) {
                    throw new Exception(string.Format("Error reading UID (status=0x{0:X4})!", statusWord));
                }
                // For example, a response of 04 A1 90 00 has status 0x9000, and the bytes 04 A1
                // read big-endian give the number 1185.
                return BigEndianConverter.ToDecimalString(responseBuffer.Take(responseBuffer.Length - 2).ToArray(), leadingZeros);
            }

            protected virtual bool OnCardNumberDetected(string cardNumber) {
                logger.DebugFormat("Requested identification for card '{0}'", cardNumber);
                var isAuthorized = false;
                var cardIdentificationRequest = new CardIdentificationRequestDto() {
                    CardInformation = cardNumber,
                    CardType = CardType.Number
                };
                // The request blocks the detection thread until the server answers. Any success
                // response authorizes the card. On errors, the result comes from emergency mode if
                // that mode applies, and is otherwise a refusal.
                SendEventAsync(cardIdentificationRequest, (response) => {
                    isAuthorized = true;
                },
                (errors) => {
                    errors.ForEach(e => logger.Error(e.Message));
                    // Each error is logged before the emergency-mode decision is made.
                    isAuthorized = IsHandledByEmergencyMode(errors) ? HandleEmergencyMode() : false;
                }
                ).Wait();
                return isAuthorized;
            }

            /// <summary>
            /// Runs after detection ends. handleShutdown is null when detection stopped on its own
            /// rather than through Close, and that case is treated as not reconnecting.
            /// </summary>
            private void ShutdownDetection(Task task) {
                try {
                    if (task.Exception != null) {
                        logger.Error("Error during detection!", task.Exception);
                    }
                    client.CardDetected -= Client_CardDetected;
                    base.Close(handleShutdown != null ? handleShutdown.IsReconnect : false);
                    if (task.Exception != null) {
                        // Only a faulted detection task is reported as a lost connection. A normal
                        // stop is not.
                        OnConnectionLost();
                    }
                }
                finally {
                    if (handleShutdown != null) {
                        // Signalling releases the wait in Close. It is done in finally so Close
                        // cannot hang if closing the base device throws.
                        handleShutdown.Set();
                    }
                }
            }
        }
        #endregion
    }
}
