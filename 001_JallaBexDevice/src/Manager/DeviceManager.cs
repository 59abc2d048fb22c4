using log4net;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JallaBex.Events;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Exceptions;
using JallaBex.Support;

namespace JallaBex.Device.Manager {

    /// <summary>
    /// Owns the device lifecycle: one thread polls the server for configuration, commands and
    /// status, and a second thread opens devices queued through Connect. Device creation runs on
    /// the retry manager. The shared state is guarded by locks on the devices list, connectDevices
    /// and lockStop.
    /// </summary>
    public class DeviceManager : IDeviceManager, IDisposable {

        private readonly NativeMessageBroker nativeBroker;
        private readonly EventBroker eventBroker;
        private readonly IDeviceManagerService deviceManagerService;
        private readonly ISettingsService settingsService;

        private readonly RetryPolicy.Manager deviceRetryManager = new RetryPolicy.Manager();

        private CancellationTokenSource pollingTokenSource;
        private Thread pollingThread;
        private bool isInitialized;

        private Thread connectThread;

        private readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(DeviceManager));

        private readonly HashSet<long> failedCommands = new HashSet<long>();
        private readonly HashSet<long> failedConfigurations = new HashSet<long>();
        private readonly object lockStop = new object();
        private readonly List<IDevice> devices = new List<IDevice>();
        private readonly HashSet<IDevice> connectDevices = new HashSet<IDevice>();
        private readonly HashSet<long> reconnectDevices = new HashSet<long>();

        /// <summary>
        /// Registration happens first, so the event subscriptions, such as BAD_CREDENTIALS, are
        /// active as soon as the manager exists.
        /// </summary>
        public DeviceManager(ISettingsService settingsService, 
                             IDeviceManagerService deviceManagerService, 
                             EventBroker eventBroker, 
                             NativeMessageBroker nativeBroker) {
            eventBroker.Register(this);
            this.settingsService = settingsService;
            this.deviceManagerService = deviceManagerService;
            this.eventBroker = eventBroker;
            this.nativeBroker = nativeBroker;
        }

        public void Dispose() {
            // Stop aborts both worker threads and removes all devices. Dispose does not do more
            // than that.
            Stop();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the live list, not a copy. It is changed by the polling and retry threads, which
        /// lock on it.
        /// </summary>
        public List<IDevice> Devices {
            get {
                return devices;
            }
        }

        /// <summary>
        /// Each start method does nothing while its thread field is still set, so calling Start
        /// twice does not create a second thread.
        /// </summary>
        public void Start() {
            StartPolling();
            StartConnect();
        }

        /// <summary>
        /// The connect thread is stopped first, so no device is being opened while polling shutdown
        /// removes all devices and logs off.
        /// </summary>
        public void Stop() {
            lock (lockStop) {
                StopConnect();
                StopPolling();
            }
        }

        public void Restart() {
            Stop();
            Start();
        }

        /// <summary>
        /// Opening is done by the connect thread, so this returns immediately. A device that is
        /// already queued stays queued once, because the set ignores duplicates.
        /// </summary>
        public void Connect(IDevice device) {
            lock (connectDevices) {
                connectDevices.Add(device);
                Monitor.Pulse(connectDevices);
            }
        }

        public void Reconnect(IDevice device) {
            // The monitor is reentrant, so the nested lock in Connect is taken again by this
            // thread without blocking.
            lock (connectDevices) {
                reconnectDevices.Add(device.Id);
                // The failure mark is cleared so that commands for this device are no longer
                // skipped while it reconnects.
                failedConfigurations.Remove(device.Id);
                Connect(device);
            }
        }

        public void Close(IDevice device) {
            // The device is taken out of both queues under the lock, so the connect thread cannot
            // reopen it after it is closed below.
            lock (connectDevices) {
                connectDevices.Remove(device);
                reconnectDevices.Remove(device.Id);
            }
            // Closing runs outside the lock. A throwing Close is only logged, so removal of the
            // device continues.
            try {
                device.Close();
            } catch (Exception e) {
                logger.Error(String.Format("Error closing device (id={0})", device.Id), e);
            }
        }

        /// <summary>
        /// Also stores the server's QR code format in local settings before the devices are
        /// rebuilt. It returns false when no device list was received.
        /// </summary>
        public bool UpdateConfiguration() {
            var deviceManager = deviceManagerService.GetAuthenticatedDeviceManager();
            if (deviceManager == null || deviceManager.Id == 0) {
                throw new Exception("Invalid configuration!");
            }
            var settings = settingsService.Load();
            settings.QrcodeFormat = deviceManager.QrcodeFormat;
            settingsService.Save(settings);
            return UpdateDevices();
        }

        /// <summary>
        /// Stores the manager id from the server. It returns false without changing settings when
        /// there is no valid manager.
        /// </summary>
        public bool UpdateIdentifier() {
            var deviceManager = deviceManagerService.GetAuthenticatedDeviceManager();
            bool result = false;
            if (deviceManager != null && deviceManager.Id != 0) {
                var settings = settingsService.Load();
                logger.DebugFormat("Loaded device manager (id={0})", deviceManager.Id);
                settings.Id = deviceManager.Id;
                settingsService.Save(settings);
                result = true;
            }
            return result;
        }

        private void Device_ConnectionLost(object sender, EventArgs e) {
            var device = (IDevice) sender;

            // The reconnect is scheduled on the device after 1 s instead of running in this event
            // handler.
            device.Schedule(() => {
                Reconnect(device);
            }, 1000);
        }

        private void Device_Arrival(object sender, EventArgs e) {
            var device = (IDevice) sender;

            device.Schedule(() => {
                Reconnect(device);
            }, 1000);
        }

        private void Device_Removal(object sender, EventArgs e) {
            var device = (IDevice) sender;

            // Delay 0 still routes the close through the device's scheduler instead of closing in
            // the event handler.
            device.Schedule(() => {
                Close(device);
            }, 0);
        }

        [EventSubscription("JallaBex.API.BAD_CREDENTIALS", Handler = typeof(AsyncEventHandler))]
        public void Service_BadCredentials(object sender, EventArgs e) {
            // With stored credentials, the devices are dropped and the next poll cycle loads the
            // configuration again. Without them, the manager stops, but only while both threads
            // exist.
            var settings = settingsService.Load();
            if (settings.Label != null && settings.Password != null) {
                RemoveDevices(devices);
                isInitialized = false;
            } else {
                lock (lockStop) {
                    if (connectThread != null && pollingThread != null) {
                        logger.Trace("Authentication failed! Stopping Device Manager...");
                        Stop();
                    }
                }
            }
        }

        private void DeleteCommand(DeviceManagerCommandDto command) {
            try {
                deviceManagerService.DeleteCommand(command.Id, command.Optlock);
            } catch (Exception e) {
                logger.Error("Error deleting command!", e);
            }
        }

        private void ExecuteCommand(DeviceManagerCommandDto command) {
            // Optimize polling by skipping queued commands for devices w/ broken configuration
            if (command.DeviceId.HasValue && failedConfigurations.Contains(command.DeviceId.Value)) {
                HandleFailedCommand(command, null);
                return;
            }
            try {
                switch (command.Type) {
                    case DeviceManagerCommandType.ReloadConfiguration: {
                        ExecuteCommand(new ReloadConfigurationCommand(this, command.Id, command.Optlock));
                        break;
                    }
                    //
                    // Logging
                    //
                    case DeviceManagerCommandType.ReadLoggingConfiguration: {
                        ExecuteCommand(new ReadLoggingConfigurationCommand(deviceManagerService, command.Id, command.Optlock));
                        break;
                    }
                    case DeviceManagerCommandType.UpdateLoggingConfiguration: {
                        ExecuteCommand(new UpdateLoggingConfigurationCommand(deviceManagerService, command));
                        break;
                    }
                    case DeviceManagerCommandType.UpdateDeviceStatus: {
                        ExecuteCommand(new UpdateDeviceStatusCommand(this, command.Id, command.Optlock));
                        break;
                    }
                    case DeviceManagerCommandType.UploadLogs: {
                        ExecuteCommand(new UploadLogsCommand(deviceManagerService, settingsService, command.Id, command.Optlock,
                                                             command.TryGetValue("from", default(DateTime)),
                                                             command.TryGetValue("to", default(DateTime)),
                                                             command.TryGetValue("includeEvents", false)));
                        break;
                    }
                    //
                    // Global
                    //
                    case DeviceManagerCommandType.InitializeDevice: {
                        // DeviceId.Value throws when the command carries no device id. The catch
                        // below then treats it as a failed command.
                        var device = GetDeviceById<IInitializingDevice>(command.DeviceId.Value);
                        ExecuteCommand(new InitializeDeviceCommand(device, command.Id, command.Optlock, command.Created));
                        break;
                    }
                    //
                    // Connection
                    //
                    case DeviceManagerCommandType.ReconnectDevice: {
                        // Reconnecting must work for a closed device, so only existence is
                        // required.
                        var device = GetDeviceById<IDevice>(command.DeviceId.Value, false);
                        ExecuteCommand(new ReconnectDeviceCommand(device, command.Id, command.Optlock, this));
                        break;
                    }
                    //
                    // Master Key
                    //
                    case DeviceManagerCommandType.ReadMasterKey: {
                        var device = GetDeviceById<LORRIVEX.DirectConnect.FL>(command.DeviceId.Value);
                        ExecuteCommand(new ReadMasterKeyCommand(device, command.Id, command.Optlock));
                        break;
                    }
                    //
                    // Benefits
                    //
                    case DeviceManagerCommandType.UpdateBenefits: {
                        var device = GetDeviceById<IBenefitDevice>(command.DeviceId.Value);
                        ExecuteCommand(new UpdateBenefitsCommand(device, command.Id, command.Optlock, command.Created));
                        break;
                    }
                    case DeviceManagerCommandType.UpdateBenefitUsages: {
                        var device = GetDeviceById<IBenefitUsageDevice>(command.DeviceId.Value);
                        ExecuteCommand(new UpdateBenefitUsagesCommand(device, command.Id, command.Optlock));
                        break;
                    }
                    //
                    // Locker Card
                    //
                    case DeviceManagerCommandType.UpdateLockerCards: {
                        var device = GetDeviceById<ILockerCardDevice>(command.DeviceId.Value);
                        ExecuteCommand(new UpdateLockerCardsCommand(device, command.Id, command.Optlock));
                        break;
                    }
                    //
                    // Locker Info
                    //
                    case DeviceManagerCommandType.ReadLockerInfo: {
                        var device = GetDeviceById<ILockerInfoDevice>(command.DeviceId.Value);
                        // GetValue on a missing parameter throws, which turns the command into a
                        // failed command. TryGetValue calls fall back to their defaults instead.
                        var cardNumber = command.GetValue<string>("cardNumber");
                        ExecuteCommand(new ReadLockerInfoCommand(device, command.Id, command.Optlock, cardNumber));
                        break;
                    }
                    case DeviceManagerCommandType.WriteLockerInfo: {
                        var device = GetDeviceById<ILockerInfoDevice>(command.DeviceId.Value);
                        var cardNumber = command.GetValue<string>("cardNumber");
                        ExecuteCommand(new WriteLockerInfoCommand(device, command.Id, command.Optlock, cardNumber));
                        break;
                    }
                    case DeviceManagerCommandType.ResetLockerInfo: {
                        var device = GetDeviceById<ILockerInfoDevice>(command.DeviceId.Value);
                        var cardNumber = command.GetValue<string>("cardNumber");
                        ExecuteCommand(new ResetLockerInfoCommand(device, command.Id, command.Optlock, cardNumber));
                        break;
                    }
                    //
                    // Onfit
                    //
                    case DeviceManagerCommandType.SyncOnfitDevice: {
                        var device = GetDeviceById<Onfit.AccessUnit>(command.DeviceId.Value);
                        ExecuteCommand(new SyncOnfitDeviceCommand(device, command.Id, command.Optlock));
                        break;
                    }
                    //
                    // Relay
                    //
                    case DeviceManagerCommandType.ActivateRelay: {
                        var device = GetDeviceById<IRelayDevice>(command.DeviceId.Value);
                        var parameters = command.Parameters;
                        ExecuteCommand(new ActivateRelayCommand(device, command.Id, command.Optlock, parameters));
                        break;
                    }
                    case DeviceManagerCommandType.ReadRelayInfo: {
                        var device = GetDeviceById<IRelayDevice>(command.DeviceId.Value);
                        ExecuteCommand(new ReadRelayInfoCommand(device, command.Id, command.Optlock));
                        break;
                    }
                    //
                    // Checkin
                    //
                    case DeviceManagerCommandType.EventCheckin: {
                        var device = GetDeviceById<ICheckinEventReceiverDevice>(command.DeviceId.Value);
                        var cardNumber = command.GetValue<string>("cardNumber");
                        ExecuteCommand(new CheckinEventCommand(device, command.Id, command.Optlock, cardNumber));
                        break;
                    }
                    //
                    // Checkout
                    //
                    case DeviceManagerCommandType.EventCheckout: {
                        var device = GetDeviceById<ICheckoutEventReceiverDevice>(command.DeviceId.Value);
                        var cardNumber = command.GetValue<string>("cardNumber");
                        ExecuteCommand(new CheckoutEventCommand(device, command.Id, command.Optlock, cardNumber));
                        break;
                    }
                    //
                    // Cash-Box
                    //
                    case DeviceManagerCommandType.OpenCashDrawer: {
                        var device = GetDeviceById<ICashDrawerDevice>(command.DeviceId.Value);
                        var userId = command.GetValue<long>("userId");
                        var reason = command.GetValue<CashDrawerOpeningReason>("reason");
                        ExecuteCommand(new OpenCashDrawerCommand(device, command.Id, command.Optlock, userId, reason));
                        break;
                    }
                    //
                    // Vending
                    //
                    case DeviceManagerCommandType.StartVending: {
                        var device = GetDeviceById<IVendingDevice>(command.DeviceId.Value);
                        var cardNumber = command.GetValue<string>("cardNumber");
                        ExecuteCommand(new StartVendingCommand(device, command.Id, command.Optlock, cardNumber));
                        break;
                    }
                    //
                    // ePayment
                    //
                    case DeviceManagerCommandType.ReadEid: {
                        var device =  GetDeviceById<IEidDevice>(command.DeviceId.Value); 
                        ExecuteCommand(new ReadEidCommand(device, command.Id, command.Optlock));
                        break;
                    }
                    //
                    // Displaying
                    //
                    case DeviceManagerCommandType.DisplayText: {
                        var device = GetDeviceById<IDisplayDevice>(command.DeviceId.Value);
                        var displayText = command.GetValue<string>("text");
                        ExecuteCommand(new DisplayTextCommand(device, command.Id, command.Optlock, displayText));
                        break;
                    }
                    //
                    // SimonsVoss.SmartXChange
                    //
                    case DeviceManagerCommandType.SmartXChangeDownload: {
                        var device = GetDeviceById<SimonsVoss.SmartXChange>(command.DeviceId.Value);
                        ExecuteCommand(new SmartXChangeDownloadCommand(device, command.Id, command.Optlock));
                        break;
                    }
                    case DeviceManagerCommandType.SmartXChangeUpload: {
                        var device = GetDeviceById<SimonsVoss.SmartXChange>(command.DeviceId.Value);
                        // A missing "lastSync" becomes DateTime.MinValue.
                        var lastSync = command.TryGetValue("lastSync", DateTime.MinValue);
                        ExecuteCommand(new SmartXChangeUploadCommand(device, command.Id, command.Optlock, lastSync));
                        break;
                    }
                    //
                    // TMax
                    //
                    case DeviceManagerCommandType.TMaxManagerReadStatus: {
                        var device = GetDeviceById<TMax.Manager>(command.DeviceId.Value);
                        ExecuteCommand(new TMax.Manager.ReadStatusCommand(device, command.Id, command.Optlock));
                        break;
                    }
                    case DeviceManagerCommandType.TMaxManagerStartSession: {
                        var device = GetDeviceById<TMax.Manager>(command.DeviceId.Value);
                        ExecuteCommand(new TMax.Manager.StartSessionCommand(device, command.Id, command.Optlock, command.Parameters));
                        break;
                    }
                    case DeviceManagerCommandType.TMaxManagerResetDirty: {
                        var device = GetDeviceById<TMax.Manager>(command.DeviceId.Value);
                        ExecuteCommand(new TMax.Manager.ResetDirtyCommand(device, command.Id, command.Optlock, command.Parameters));
                        break;
                    }
                }
            } catch (Exception e) {
                // The exception is logged once per command id. Apart from reconnect and relay
                // commands, the command stays on the server and is tried again on later polls.
                HandleFailedCommand(command, e);
            }
        }

        /// <summary>
        /// When shouldSkip is set, the command is deleted without running and the flag is cleared,
        /// so only one command is skipped per flag.
        /// </summary>
        private void ExecuteCommand(DeviceManagerCommandDto command, ref bool shouldSkip) {
            if (shouldSkip) {
                if (logger.IsTraceEnabled()) {
                    logger.TraceFormat("Skipping command (id={0}, type={1})", command.Id, command.Type);
                }
                DeleteCommand(command);
                shouldSkip = false;
            } else {
                ExecuteCommand(command);
            }
        }

        private void ExecuteCommand(Command command) {
            if (logger.IsTraceEnabled()) {
                logger.TraceFormat("Executing command (id={0}, type={1})", command.Id, command.GetType().Name);
            }
            // The server copy is deleted only when Execute returns true. Otherwise the command is
            // polled again. The Optlock value is sent with the delete.
            if (command.Execute()) {
                deviceManagerService.DeleteCommand(command.Id, command.Optlock);
            }
        }

        /// <summary>
        /// Without ignoreAndRemoveRemaining, SingleOrDefault throws when the type occurs more than
        /// once. With it, the first is kept and the others are deleted on the server.
        /// </summary>
        private DeviceManagerCommandDto GetUniqueCommandByType(List<DeviceManagerCommandDto> source, DeviceManagerCommandType type, bool ignoreAndRemoveRemaining) {
            DeviceManagerCommandDto result;
            if (!ignoreAndRemoveRemaining) {
                result = source.SingleOrDefault(command => command.Type == type);
                // If no command matched, result is null and Remove has nothing to remove.
                source.Remove(result);
            } else {
                var allCommands = source.Where(command => command.Type == type).ToList();
                result = null;
                if (allCommands.Count == 1) {
                    result = allCommands.Single();
                    source.Remove(result);
                } else if (allCommands.Count > 1) {
                    for (int i = 0; i < allCommands.Count; i++) {
                        var command = allCommands[i];
                        if (i == 0) {
                            result = command;
                        } else {
                            DeleteCommand(command);
                        }
                        source.Remove(command);
                    }
                }
            }
            return result;
        }

        private void HandleFailedCommand(DeviceManagerCommandDto command, Exception exception) {
            // Reconnect and relay commands are deleted even on failure, so they are never
            // re-polled. All others remain queued.
            switch (command.Type) {
                // Only pollable connection commands should never fail (re-execution would loop forever!)
                case DeviceManagerCommandType.ReconnectDevice:
                // Only pollable commands that are created automatically need to be handled like this
                case DeviceManagerCommandType.ActivateRelay: {
                    DeleteCommand(command);
                    break;
                }
            }
            // failedCommands keeps the log from repeating the same command on every poll. It is
            // never cleared, so a re-polled command is logged only the first time.
            if (!failedCommands.Contains(command.Id)) {
                var message = String.Format("Error executing command (id={0}, device={1}, type={2})", command.Id, command.DeviceId, command.Type);
                if (exception != null) {
                    logger.Error(message, exception);
                } else {
                    logger.Warn(message);
                }
            }
            failedCommands.Add(command.Id);
        }

        #region Polling

        /// <summary>
        /// The token source is created before the thread starts, because DoPolling reads its token
        /// first.
        /// </summary>
        private void StartPolling() {
            if (pollingThread == null) {
                pollingTokenSource = new CancellationTokenSource();
                pollingThread = new Thread(DoPolling) {
                    Name = "Command Polling Thread"
                };
                pollingThread.Start();
            }
        }

        private void StopPolling() {
            if (pollingTokenSource != null) {
                // Cancelling first prevents the backoff sleep after the current cycle. Abort then
                // interrupts any call that is still blocking.
                pollingTokenSource.Cancel();
            }
            if (pollingThread != null) {
                try {
                    pollingThread.Abort();
                } catch (ThreadAbortException) {
                    // Nothing to do...
                } finally {
                    isInitialized = false;
                    pollingThread = null;
                }
                // Pending device creations are stopped and failure marks cleared before devices
                // are removed, so nothing is added back after the removal.
                deviceRetryManager.StopAll();
                failedConfigurations.Clear();
                RemoveDevices(devices);
                // Logoff happens only when a polling thread existed, after all devices have been
                // closed.
                Logoff();
            }
        }

        private void DoPolling() {
            // The token comes from the source that StartPolling created just before this thread
            // started, so a later Restart cannot swap it under this loop.
            CancellationToken token = pollingTokenSource.Token;
            var settings = settingsService.Load();
            var init = false;
            var tries = 0;
            // The stored identifier is fetched from the server only on the first poll after start.
            // An identifier of -1 acts as the "not yet known" marker.
            if (settings.Id == -1) {
                UpdateIdentifier();
            }
            while (!token.IsCancellationRequested) {
                try {
                    if (!isInitialized) {
                        // UpdateConfiguration throws when the server returns no authenticated
                        // manager or one with Id 0. That lands in the generic catch below, so
                        // isInitialized stays false and the whole configuration is loaded again on
                        // the next cycle.
                        isInitialized = UpdateConfiguration();
                        // Trade-off: Allow devices to change state before processing serialized commands
                        init = !isInitialized;
                    }
                    var response = deviceManagerService.PollAsync(token).WaitForResult();
                    if (logger.IsTraceEnabled()) {
                        logger.TraceFormat("Received {0} new commands", response?.Commands?.Count ?? 0);
                    }
                    if (response != null) {
                        if (response.Commands != null) {
                            // Duplicate reload commands in one response collapse into one: the
                            // first is kept and the rest are deleted on the server. Every one is
                            // taken out of the list, so the loop below never sees them again.
                            var reloadCommand = GetUniqueCommandByType(response.Commands, DeviceManagerCommandType.ReloadConfiguration, true);
                            if (reloadCommand != null) {
                                // Reload runs before all other commands, so the remaining commands
                                // of the same response already see the rebuilt device list.
                                ExecuteCommand(reloadCommand, ref init);
                            }
                            foreach (var command in response.Commands) {
                                ExecuteCommand(command);
                            }
                        }
                        // Status reconciliation is skipped until a configuration load has
                        // succeeded. Otherwise every device would look missing and be reported as
                        // closed.
                        if (isInitialized && response.DeviceStatus != null) {
                            foreach (var deviceInfo in response.DeviceStatus) {
                                // Neither open nor present is required here. A null device means
                                // the server knows it but this manager does not hold it, and
                                // VerifyDeviceStatus reports it as closed.
                                var device = GetDeviceById<IDevice>(deviceInfo.DeviceId, false, false);
                                VerifyDeviceStatus(device, deviceInfo);
                            }
                        }
                    }
                    // Any cycle that reaches this point resets the backoff, so the slower
                    // frequencies in GetDelay are only reached after consecutive failing cycles.
                    tries = 0;
                } catch (WebException e) {
                    if (logger.IsTraceEnabled()) {
                        logger.Trace("Network error while polling!", e);
                    }
                } catch (ThreadAbortException) {
                    // Abort from StopPolling raises this exception here. Breaking leaves the loop,
                    // and the runtime re-raises the exception at the end of the catch anyway.
                    break;
                } catch (TimeoutException e) {
                    logger.Warn("Timeout while polling!", e);
                } catch (Exception e) {
                    logger.Warn("Unknown error while polling!", e);
                }
                // Avoid pushing server to numb direction after cancellation at shutdown!
                if (!token.IsCancellationRequested) {
                    // Attempt various frequencies or wait for new configuration!
                    var delay = GetDelay(ref tries);
                    if (logger.IsTraceEnabled()) {
                        logger.TraceFormat("Attempt: {0}, Sleep: {1}ms", tries, delay.TotalMilliseconds);
                    }
                    Thread.Sleep(delay);
                }
            }
        }

        private bool UpdateDevices() {
            List<DeviceDto> listConfigs;
            // Pending and retrying device creations from an earlier update are stopped and
            // awaited first. Otherwise a late retry could add a device to the list while it is
            // being compared against the new configuration. This waits outside the lock, which a
            // creation takes to add its device.
            deviceRetryManager.StopAndWaitAll();
            lock (devices) {
                // A null result means no configuration was received. The method then returns false
                // without touching existing devices.
                listConfigs = deviceManagerService.GetDevices(true);

                int oldDevices = devices.Count;
                if (listConfigs != null) {
                    if (logger.IsVerboseEnabled()) {
                        logger.VerboseFormat("Updating devices... (current={0}, received={1})", oldDevices, listConfigs.Count);
                    }

                    // Apply by device state
                    foreach (var config in listConfigs) {
                        // Matching is by server id. SingleOrDefault throws if two held devices
                        // share an id, and that exception aborts this update inside the polling
                        // loop.
                        var device = devices.SingleOrDefault(dev => dev.Id == config.Id);
                        // A newer LastModified on the server replaces the device. Its related
                        // reader is dropped too, because CreateDeviceWithRelated creates both
                        // again together.
                        if (device != null && IsChanged(config, device)) {
                            RemoveRelatedDevices(config);
                            RemoveDevice(device);
                            device = null;
                        }
                        if (device == null) {
                            // A new policy is built per configuration, so its handler closes over
                            // this config's id for logging and failure tracking.
                            var retryPolicy = new RetryPolicy.Builder()
                                            .Handle<Exception>(ex => {
                                                // Only the first failure per id is logged at error
                                                // level. Later retries every second stay silent
                                                // until the id leaves failedConfigurations.
                                                if (!failedConfigurations.Contains(config.Id)) {
                                                    logger.Error(String.Format("Error creating device (id={0})", config.Id), ex);
                                                }
                                                // Prevent floodign on errors!
                                                failedConfigurations.Add(config.Id);
                                            })
                                            .WaitAndRetryForever(attempt => TimeSpan.FromSeconds(1));
                            deviceRetryManager.ExecuteAndRetryAsync(retryPolicy, () => {
                                // ToList forces the lazy creation inside the retried action, so a
                                // throwing constructor triggers a retry instead of escaping later.
                                // If the reader is created and the main device then throws, the
                                // reader is not added in that attempt.
                                CreateDeviceWithRelated(config).ToList().ForEach(newDevice => {
                                    // LastModified is copied from the configuration so that
                                    // IsChanged can detect the next server-side change.
                                    newDevice.LastModified = config.LastModified;
                                    newDevice.EmergencyMode = config.EmergencyMode;
                                    newDevice.UseEmergencyModeForAllErrors = config.UseEmergencyModeForAllErrors;
                                    newDevice.EntranceActions = config.EntranceActions;
                                    // Finalize device
                                    newDevice.ConnectionLost += Device_ConnectionLost;
                                    newDevice.Arrival += Device_Arrival;
                                    newDevice.Removal += Device_Removal;
                                    lock (devices) devices.Add(newDevice);
                                    // Opening happens on the connect thread, not here. This call
                                    // only queues the device and wakes that thread.
                                    Connect(newDevice);
                                });
                            });
                        }
                    }

                    // Failure marks are kept only for ids still configured, either directly or as
                    // a related reader. Ids the server no longer lists are forgotten.
                    failedConfigurations.RemoveWhere(id => !listConfigs.Any(config => config.Id == id || IsRelatedDevice(config, id)));

                    // Remove old devices
                    var removeable = devices.Where(dev => !listConfigs.Any(config => config.Id == dev.Id || IsRelatedDevice(config, dev.Id)));
                    // The query is lazy over the list being modified. RemoveDevices materialises
                    // it with ToArray before the first removal.
                    RemoveDevices(removeable);

                    if (logger.IsVerboseEnabled()) {
                        logger.VerboseFormat("Updated devices! (old={0}, new={1}, failed={2})", oldDevices, devices.Count, failedConfigurations.Count);
                    }

                    // True means a device list was received and applied. Devices still being
                    // created in the background do not affect this result.
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Handlers are detached before Close, so closing the device cannot schedule a reconnect of
        /// a device that is being removed.
        /// </summary>
        private void RemoveDevice(IDevice device) {
            lock (devices) {
                device.ConnectionLost -= Device_ConnectionLost;
                device.Arrival -= Device_Arrival;
                device.Removal -= Device_Removal;
                Close(device);
                devices.Remove(device);
            }
        }

        private void RemoveDevices(IEnumerable<IDevice> devices) {
            lock (this.devices) {
                // ToArray takes a snapshot, because RemoveDevice removes from the list and the
                // argument may be that same list or a query over it.
                foreach (var device in devices.ToArray()) {
                    RemoveDevice(device);
                }
            }
        }

        /// <summary>
        /// Only the reader named in the configuration is removed. The held device with the
        /// configuration's own id is removed separately by the caller.
        /// </summary>
        private void RemoveRelatedDevices(DeviceDto config) {
            lock (devices) {
                if (config.RelatedReaderDevice != null) {
                    var relatedDevice = devices.SingleOrDefault(dev => dev.Id == config.RelatedReaderDevice.Id);
                    if (relatedDevice != null) {
                        RemoveDevice(relatedDevice);
                    }
                }
            }
        }

        /// <summary>
        /// Creates devices that have no related reader. RequestTimeout defaults to 5000 and
        /// LeadingZeros to false when missing from the configuration. Models not listed here are
        /// treated as reader models.
        /// </summary>
        private Device CreateDevice(DeviceDto config) {
            var requestTimeout = config.TryGetValue("RequestTimeout", 5000);
            var leadingZeros = config.TryGetValue("LeadingZeros", false);
            switch (config.Model) {
#if HOPT_SCHULER
                // Hopt.Schuler.DDM882 and its client exist nowhere in the tree, so this model stays
                // unsupported (README).
                case DeviceModel.DDM882:
                    return CreateDDM882(config, requestTimeout, leadingZeros);
#endif
                case DeviceModel.EREL:
                    return CreateEREL(config, requestTimeout);
                case DeviceModel.LORRIVEXRelaxx:
                    return CreateLORRIVEXRelaxx(config, requestTimeout);
                case DeviceModel.LORRIVEXMaxxVend:
                    return CreateLORRIVEXMaxxVend(config, requestTimeout);
                case DeviceModel.LORRIVEXAccess6100:
                    return CreateLORRIVEXAccess(config, requestTimeout);
                case DeviceModel.LORRIVEXVending6100Trugge:
                    return CreateLORRIVEXVending6100Trugge(config, requestTimeout);
                case DeviceModel.LORRIVEXVending6150:
                    return CreateLORRIVEXVending6150(config, requestTimeout);
                case DeviceModel.G7Time:
                    return CreateG7Time(config, requestTimeout, leadingZeros);
                case DeviceModel.LORRIVEXTime6100:
                    return CreateLORRIVEXTime6100(config, requestTimeout);
                case DeviceModel.LORRIVEXTime6800:
                    return CreateLORRIVEXTime6800(config, requestTimeout);
                case DeviceModel.LORRIVEXTime6802:
                    return CreateLORRIVEXTime6802(config, requestTimeout);
                case DeviceModel.LORRIVEXTimeAxx:
                    return CreateLORRIVEXTimeAxx(config, requestTimeout);
                case DeviceModel.GigatekDT105:
                    return CreateGigatekDT105(config, requestTimeout);
                case DeviceModel.IDTronicInfo6000:
                case DeviceModel.IDTronicInfo6000_V2:
                    return CreateIDTronicInfo6000(config, requestTimeout, leadingZeros);
                case DeviceModel.IvreaLettore:
                    return CreateIvreaLettore(config, requestTimeout);
                case DeviceModel.PSTecControl:
                    return CreatePSTecControl(config, requestTimeout, leadingZeros);
                case DeviceModel.TMaxManager:
                    return CreateTMaxManager(config, requestTimeout);
                case DeviceModel.TruggeIQ:
                    return CreateTruggeIQ(config, requestTimeout);
                case DeviceModel.OnfitAccessUnit:
                    return CreateOnfitAccessUnit(config, requestTimeout);
                case DeviceModel.SmartXChange:
                    return CreateSmartXChange(config, requestTimeout);
                default:
                    // This may return null for an unsupported model. CreateDeviceWithRelated drops
                    // a null result instead of adding it.
                    return CreateReaderDevice(config);
            }
        }

        /// <summary>
        /// This is a lazy iterator: nothing is created until it is enumerated. For the models
        /// below, the related reader is yielded before the device that uses it.
        /// </summary>
        private IEnumerable<Device> CreateDeviceWithRelated(DeviceDto config) {
            var requestTimeout = config.TryGetValue("RequestTimeout", 5000);
            var leadingZeros = config.TryGetValue("LeadingZeros", false);
            switch (config.Model) {
                case DeviceModel.FrankeSpectra: {
                    if (config.RelatedReaderDevice != null) {
                        yield return CreateReaderDevice(config.RelatedReaderDevice);
                    }
                    yield return CreateFrankeSpectra(config, requestTimeout);
                    break;
                }
                case DeviceModel.AMI: {
                    if (config.RelatedReaderDevice != null) {
                        yield return CreateReaderDevice(config.RelatedReaderDevice);
                    }
                    yield return CreateAMI(config, requestTimeout);
                    break;
                }
                case DeviceModel.GraposGrapiVit: {
                    if (config.RelatedReaderDevice != null) {
                        yield return CreateReaderDevice(config.RelatedReaderDevice);
                    }
                    yield return CreateGraposGrapiVit(config, requestTimeout);
                    break;
                }
                case DeviceModel.WMF_PRESTO:
                case DeviceModel.WMF_1100:
                case DeviceModel.WMF_1200:
                case DeviceModel.WMF_1500: {
                    if (config.RelatedReaderDevice != null) {
                        yield return CreateReaderDevice(config.RelatedReaderDevice);
                    }
                    yield return CreateWMF(config, requestTimeout);
                    break;
                }
                case DeviceModel.GenericHttpRelay: {
                    if (config.RelatedReaderDevice != null) {
                        yield return CreateReaderDevice(config.RelatedReaderDevice);
                    }
                    yield return CreateGenericHttpRelay(config, requestTimeout);
                    break;
                }
                case DeviceModel.GenericSerialRelay: {
                    if (config.RelatedReaderDevice != null) {
                        yield return CreateReaderDevice(config.RelatedReaderDevice);
                    }
                    yield return CreateGenericSerialRelay(config, requestTimeout);
                    break;
                }
                default: {
                    // Unsupported models yield nothing. Because no exception is thrown, the retry
                    // policy treats the configuration as done and creates no device.
                    var result = CreateDevice(config);
                    if (result != null) {
                        yield return result;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a stand-alone reader. It logs a warning and returns null for a model it does not
        /// know, instead of throwing.
        /// </summary>
        private Device CreateReaderDevice(DeviceConfigDto config) {
            var requestTimeout = config.TryGetValue("RequestTimeout", 5000);
            var leadingZeros = config.TryGetValue("LeadingZeros", false);
            switch (config.Model) {
                case DeviceModel.ACR122U:
                    return CreateACR122U(config, requestTimeout);
                case DeviceModel.ACR1252U:
                    return CreateACR1252U(config, requestTimeout);
                case DeviceModel.CherryST1044U:
                    return CreateCherryST1044U(config, requestTimeout);
                case DeviceModel.CherryTC1200:
                    return CreateCherryTC1200(config, requestTimeout);
                case DeviceModel.CodeBlueDP8210BGD:
                    return CreateCodeBlueDP8210BGD(config, requestTimeout, leadingZeros);
                case DeviceModel.DatalogicMagellan1500:
                    return CreateDatalogicMagellan1500(config, requestTimeout, leadingZeros);
                case DeviceModel.DoorsecureBarMi:
                    return CreateDoorsecureBarMi(config, requestTimeout);
                case DeviceModel.Elatec:
                    return CreateElatec(config, requestTimeout, leadingZeros);
                case DeviceModel.FeigRW:
                    return CreateFeigRW(config, requestTimeout, leadingZeros);
                case DeviceModel.FeigRWA:
                    return CreateFeigRWA(config, requestTimeout, leadingZeros);
                case DeviceModel.FeigCPR:
                    return CreateFeigCPR(config, requestTimeout, leadingZeros);
                case DeviceModel.FeigMAX:
                    return CreateFeigMAX(config, requestTimeout, leadingZeros);
                case DeviceModel.G7Access:
                    return CreateG7Access(config, requestTimeout, leadingZeros);
                case DeviceModel.G7AdvancedAccess:
                    return CreateG7AdvancedAccess(config, requestTimeout, leadingZeros);
                case DeviceModel.LORRIVEXAccess:
                    return CreateLORRIVEXAccess(config, requestTimeout);
                case DeviceModel.LORRIVEXWriter:
                case DeviceModel.LORRIVEXWriter5350F:
                    // LORRIVEXWriter and LORRIVEXWriter5350 share the model string "LORRIVEXWriter5350". The
                    // others below pass their own enum name.
                    return CreateLORRIVEXWriter(config, "LORRIVEXWriter5350", requestTimeout);
                case DeviceModel.LORRIVEXWriter5300:
                case DeviceModel.LORRIVEXWriter5305:
                case DeviceModel.LORRIVEXWriter5360:
                case DeviceModel.LORRIVEXWriter5361:
                case DeviceModel.Digitus500:
                case DeviceModel.DT_Writer:
                    return CreateLORRIVEXWriter(config, config.Model.ToString(), requestTimeout);
                case DeviceModel.LORRIVEXNetWriter:
                    return CreateLORRIVEXNetWriter(config, requestTimeout, leadingZeros);
                case DeviceModel.Glancetron1290:
                    return CreateGlancetron1290(config, requestTimeout);
                case DeviceModel.HIDOmnikey5427:
                    return CreateHIDOmnikey5427(config, requestTimeout);
                case DeviceModel.HoneywellVoyager1250:
                    return CreateHoneywellVoyager1250(config, requestTimeout, leadingZeros);
                case DeviceModel.HoneywellMS9520:
                    return CreateHoneywellMS9520(config, requestTimeout, leadingZeros);
                case DeviceModel.HoneywellMS7580:
                    return CreateHoneywellMS7580(config, requestTimeout, leadingZeros);
                case DeviceModel.HoneywellMS7680:
                    return CreateHoneywellMS7680(config, requestTimeout, leadingZeros);
                case DeviceModel.HoneywellMS7120:
                    return CreateHoneywellMS7120(config, requestTimeout, leadingZeros);
                case DeviceModel.HoneywellMS9540:
                    return CreateHoneywellMS9540(config, requestTimeout, leadingZeros);
                case DeviceModel.HPEngageCEM60D:
                    return CreateHPEngageCEM60D(config, requestTimeout, leadingZeros);
                case DeviceModel.HPEngageHSNNL03:
                    return CreateHPEngageHSNNL03(config, requestTimeout, leadingZeros);
                case DeviceModel.IDTronicLF:
                    return CreateIDTronicLF(config, requestTimeout, leadingZeros);
                case DeviceModel.NewlandFR40:
                    return CreateNewlandFR40(config, requestTimeout, leadingZeros);
                case DeviceModel.NewlandHR52:
                    return CreateNewlandHR52(config, requestTimeout, leadingZeros);
                case DeviceModel.PromagER750:
                    return CreatePromagER750(config, requestTimeout, leadingZeros);
                case DeviceModel.PromagFL20:
                    return CreatePromagFL20(config, requestTimeout, leadingZeros);
                case DeviceModel.PromagGP20:
                    return CreatePromagGP20(config, requestTimeout, leadingZeros);
                case DeviceModel.PromagMF7:
                    return CreatePromagMF7(config, requestTimeout, leadingZeros);
                case DeviceModel.PromagPCR300:
                    return CreatePromagPCR300(config, requestTimeout, leadingZeros);
                case DeviceModel.PSTecReader:
                    return CreatePSTecReader(config, requestTimeout, leadingZeros);
                case DeviceModel.RFIDeasPcProx:
                    return CreateRFIDeasPcProx(config, requestTimeout);
                case DeviceModel.RogerPRT64EM:
                case DeviceModel.RogerPRT64MF:
                case DeviceModel.RogerPR80:
                    return CreateRogerEPSO2(config, requestTimeout, leadingZeros);
                case DeviceModel.TeratronikUCardEasy:
                    return CreateTeratronikUCardEasy(config, requestTimeout);
                case DeviceModel.YokoEP8280:
                    return CreateYokoEP8280(config, requestTimeout, leadingZeros);
                case DeviceModel.ZebraDS2208:
                    return CreateZebraDS2208(config, requestTimeout, leadingZeros);
                case DeviceModel.ZebraSE4720:
                    return CreateZebraSE4720(config, requestTimeout, leadingZeros);
                default: {
                    logger.WarnFormat("Unsupported device model '{0}'", config.Model);
                    return null;
                }
            }
        }

        /// <summary>
        /// Selects the reader among smart card readers by hardware id. The configuration may
        /// override the defaults through "VID", "PID" and "SerialNumber".
        /// </summary>
        private Device CreateACR122U(DeviceConfigDto config, int requestTimeout) {
            PCSC.Client pcsc;

            if (config.Interface == DeviceInterface.USB) {
                const ushort VID = 0x072F;
                const ushort PID = 0x2200;

                var vid = config.TryGetValue("VID", VID);
                var pid = config.TryGetValue("PID", PID);

                var serialNumber = config.TryGetValue<string>("SerialNumber");

                // For example, the defaults give "VID_072F&PID_2200". It is matched as a
                // case-insensitive substring of the hardware id.
                var deviceId = "VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4");
                // SingleOrDefault throws if several attached readers match, so several identical
                // readers need a SerialNumber to tell them apart.
                var deviceInformation = DeviceUtils.GetDevices(DeviceUtils.GUID_DEVCLASS_SMARTCARDREADER)
                                                   .SingleOrDefault(device => device.HardwareId.Contains(deviceId, StringComparison.OrdinalIgnoreCase)
                                                                              && serialNumber.IsNullOrEquals(device.SerialNumber, StringComparison.OrdinalIgnoreCase));
                if (deviceInformation == null) {
                    throw new Exception(string.Format("Unable to find device (id={0})", deviceId));
                }

                pcsc = new PCSC.Client(nativeBroker, deviceInformation, config.Id);
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new ACS.ACR122U(deviceManagerService, settingsService, eventBroker, pcsc, config.Id, config.Name, requestTimeout);
        }

        /// <summary>
        /// The reader is further filtered to the "A1252PICC" service. The serial number cannot be
        /// read from the device list, so it is checked by talking to each candidate.
        /// </summary>
        private Device CreateACR1252U(DeviceConfigDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.USB) {
                const ushort VID = 0x072F;
                const ushort PID = 0x223B;

                var vid = config.TryGetValue("VID", VID);
                var pid = config.TryGetValue("PID", PID);

                var effectiveSerialNumber = config.TryGetValue<string>("SerialNumber");

                var deviceId = "VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4");

                var devices = DeviceUtils.GetDevices(DeviceUtils.GUID_DEVCLASS_SMARTCARDREADER)
                                         .Where(device => device.HardwareId.Contains(deviceId, StringComparison.OrdinalIgnoreCase) 
                                                          && device.Service == "A1252PICC")
                                         .ToList();

                if (string.IsNullOrEmpty(effectiveSerialNumber)) {
                    // Just pick the first device from the list 
                    var device = devices.SingleOrDefault();
                    if (device == null) {
                        throw new Exception(string.Format("Unable to find device (id={0})", deviceId));
                    }
                    var pcsc = new PCSC.Client(nativeBroker, device, config.Id);
                    return new ACS.ACR1252U(deviceManagerService, settingsService, eventBroker, pcsc, config.Id, config.Name, requestTimeout);
                } else {
                    // Lookup device and verify serial number
                    foreach (var deviceInfo in devices) {
                        var pcsc = new PCSC.Client(nativeBroker, deviceInfo, config.Id);
                        var device = new ACS.ACR1252U(deviceManagerService, settingsService, eventBroker, pcsc, config.Id, config.Name, requestTimeout);
                        // This opens a PCSC session to each candidate in turn. A candidate whose
                        // serial number differs is disposed before the next one is tried.
                        var deviceSerialNumber = device.GetSerialNumber();
                        if (deviceSerialNumber.Equals(effectiveSerialNumber, StringComparison.OrdinalIgnoreCase)) {
                            return device;
                        }
                        pcsc.Dispose();
                    }
                    // This is reached when no candidate matched. It also covers the case where no
                    // reader passed the filter at all.
                    throw new Exception(string.Format("Unable to find device (id={0}, serialNumber={1})", deviceId, effectiveSerialNumber));
                }
            } else {
                throw new UnsupportedInterfaceException(config);
            }
        }

        private Device CreateDatalogicMagellan1500(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                // Both Serial and USB go through CreateSerialClient. The lambda fixes the line
                // settings after the port has been located.
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Datalogic.Magellan1500(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateCherryST1044U(DeviceConfigDto config, int requestTimeout) {
            PCSC.Client pcsc;

            if (config.Interface == DeviceInterface.USB) {
                const ushort VID = 0x046A;
                const ushort PID = 0x002D;

                var vid = config.TryGetValue("VID", VID);
                var pid = config.TryGetValue("PID", PID);

                var serialNumber = config.TryGetValue<string>("SerialNumber");

                var deviceId = "VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4");
                var deviceInformation = DeviceUtils.GetDevices(DeviceUtils.GUID_DEVCLASS_SMARTCARDREADER)
                                                   .SingleOrDefault(device => device.HardwareId.Contains(deviceId, StringComparison.OrdinalIgnoreCase)
                                                                              && serialNumber.IsNullOrEquals(device.SerialNumber, StringComparison.OrdinalIgnoreCase));
                if (deviceInformation == null) {
                    throw new Exception(string.Format("Unable to find device (id={0})", deviceId));
                }

                pcsc = new PCSC.Client(nativeBroker, deviceInformation, config.Id);
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Cherry.ST1044U(deviceManagerService, settingsService, eventBroker, pcsc, config.Id, config.Name, requestTimeout);
        }

        private Device CreateCherryTC1200(DeviceConfigDto config, int requestTimeout) {
            PCSC.Client pcsc;

            if (config.Interface == DeviceInterface.USB) {
                const ushort VID = 0x046A;
                const ushort PID = 0x0091;

                var vid = config.TryGetValue("VID", VID);
                var pid = config.TryGetValue("PID", PID);

                var serialNumber = config.TryGetValue<string>("SerialNumber");

                var deviceId = "VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4");
                var deviceInformation = DeviceUtils.GetDevices(DeviceUtils.GUID_DEVCLASS_SMARTCARDREADER)
                                                   .SingleOrDefault(device => device.HardwareId.Contains(deviceId, StringComparison.OrdinalIgnoreCase)
                                                                              && serialNumber.IsNullOrEquals(device.SerialNumber, StringComparison.OrdinalIgnoreCase));
                if (deviceInformation == null) {
                    throw new Exception(string.Format("Unable to find device (id={0})", deviceId));
                }

                pcsc = new PCSC.Client(nativeBroker, deviceInformation, config.Id);
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Cherry.TC1200(deviceManagerService, settingsService, eventBroker, pcsc, config.Id, config.Name, requestTimeout);
        }

        private Device CreateCodeBlueDP8210BGD(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new CodeBlue.DP8210BGD(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

#if HOPT_SCHULER
        /// <summary>
        /// Supports TCP and explicit USB HID. Address, RelaisTime and ShouldBeep apply to both and
        /// default to 1, 2000 and true.
        /// </summary>
        private Device CreateDDM882(DeviceDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 5000);
                // With only "Port" set, the receive ports chain from it. For example, Port 5000
                // gives RX 5000, event 5001 and ping 5002.
                var rxPort = config.TryGetValue("RX-Port", port);
                var rxEventPort = config.TryGetValue("RX-Event-Port", rxPort + 1);
                var rxPingPort = config.TryGetValue("RX-Ping-Port", rxPort + 2);
                client = new Hopt.Schuler.Client(ip, port, rxPort, rxEventPort, rxPingPort);
            } else if (config.Interface == DeviceInterface.USB) {
                const ushort VID = 0x1F36;
                const ushort PID = 0x0882;

                var vid = config.TryGetValue("VID", VID);
                var pid = config.TryGetValue("PID", PID);

                var deviceId = "VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4");
                // Unlike the smart card readers, no serial number is checked here, so only one
                // matching HID device may be attached.
                var deviceInformation = DeviceUtils.GetDevices(DeviceUtils.GUID_DEVINTERFACE_HID)
                                                   .SingleOrDefault(device => device.HardwareId.Contains(deviceId, StringComparison.OrdinalIgnoreCase));
                if (deviceInformation == null) {
                    throw new Exception(string.Format("Unable to find device (id={0})", deviceId));
                }

                client = new IO.USB.HID.Client(nativeBroker, deviceInformation);
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var address = config.TryGetValue("Address", (byte) 1);
            var relaisTime = config.TryGetValue("RelaisTime", (ushort) 2000);
            var shouldBeep = config.TryGetValue<bool>("ShouldBeep", true);
            return new Hopt.Schuler.DDM882(
                deviceManagerService, 
                settingsService, 
                eventBroker, 
                client, 
                config.Id, 
                config.Name, 
                config.Task, 
                config.Language, 
                config.Region,
                config.DisplayTexts,
                requestTimeout, 
                address, 
                relaisTime,
                shouldBeep,
                leadingZeros,
                config.VendingIdleTimeout
            );
        }
#endif

        private Device CreateDoorsecureBarMi(DeviceConfigDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                // This passes the COM-port interface class instead of the default USB device class
                // for the lookup by port name or VID/PID.
                client = CreateSerialClient(config, DeviceUtils.GUID_DEVINTERFACE_COMPORT, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Doorsecure.BarMi(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout);
        }

        private Device CreateElatec(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            // The protocol is read before the client is built, but an unknown protocol only fails
            // after the client exists. That failure is unrecoverable, so the connect thread does
            // not keep retrying.
            var protocol = config.TryGetValue("Protocol", Elatec.Protocol.Standard);
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                // Over TCP the port has no default and must be present. Parity is not set for
                // serial, so the client's default applies.
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }

            switch (protocol) {
                case Elatec.Protocol.Standard: {
                    return new Elatec.Standard(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
                }
                case Elatec.Protocol.Simple: {
                    var shouldBeep = config.TryGetValue("ShouldBeep", false);
                    var hasChecksum = config.TryGetValue("HasChecksum", false);
                    var format = config.TryGetValue("Format", Elatec.Simple.Format.ASCII);
                    return new Elatec.Simple(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, format, hasChecksum, shouldBeep, leadingZeros);
                }
                default: {
                    throw new UnrecoverableDeviceException(string.Format("Invalid protocol for device (id={0}, model={1}, protocol={2})", config.Id, config.Model, protocol));
                }
            }
        }

        private Device CreateEREL(DeviceDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", (uint) 5000);
                client = new TcpClient(ip, (int) port);
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new EREL(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout);
        }

        private Device CreateFeigRW(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            // The range check runs before any client is created. An out-of-range value fails as
            // unrecoverable and is not retried by the connect thread.
            var relaisTime = config.TryGetValue("RelaisTime", 2000u);
            if (relaisTime > 327675) {
                throw new UnrecoverableDeviceException(string.Format("Value for 'RelaisTime' out of range for device (id={0})", config.Id));
            }
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.Even;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            // 0xFF means the client is used directly. Any other address routes through the bus
            // instance for this client, so several addresses can share one line.
            var address = config.TryGetValue("Address", (byte) 0xFF);
            if (address != 0xFF) {
                client = FEIG.Bus.GetInstance(client).CreateClient(address);
            }
            var transponderConfiguration = config.TransponderConfigurations?.SingleOrDefault();
            // The transponder configuration looked up above is not passed to this device.
            return new FEIG.RW(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, 
                address, relaisTime, leadingZeros);
        }

        private Device CreateFeigRWA(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            var relaisTime = config.TryGetValue("RelaisTime", 2000u);
            if (relaisTime > 6553500) {
                throw new UnrecoverableDeviceException(string.Format("Value for 'RelaisTime' out of range for device (id={0})", config.Id));
            }
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.Even;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var address = config.TryGetValue("Address", (byte) 0xFF);
            if (address != 0xFF) {
                client = FEIG.Bus.GetInstance(client).CreateClient(address);
            }
            var transponderConfiguration = config.TransponderConfigurations?.SingleOrDefault();
            return new FEIG.RWA(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout,
                                address, relaisTime, leadingZeros, transponderConfiguration);
        }

        private Device CreateFeigCPR(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            var relaisTime = config.TryGetValue("RelaisTime", 2000u);
            if (relaisTime > 6553500) {
                throw new UnrecoverableDeviceException(string.Format("Value for 'RelaisTime' out of range for device (id={0})", config.Id));
            }
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                // The default port 10001 is used only for TCP. Serial uses 38400 baud here, unlike
                // the 9600 of the other FEIG readers.
                var port = config.TryGetValue("Port", 10001u);
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 38400;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.Even;
                    serialClient.StopBits = StopBits.One;
                });
            } else if (config.Interface == DeviceInterface.USB) {
                // Lookup is by this fixed device class alone. SingleOrDefault throws if more than
                // one such device is attached.
                var classGuid = new Guid("b45f78e1-9ed7-11d4-b7ae-00001c5339d0");
                var deviceInformation = DeviceUtils.GetDevices(classGuid).SingleOrDefault();
                if (deviceInformation == null) {
                    throw new Exception(string.Format("Unable to find device (guid={0})", classGuid));
                }
                client = new IO.USB.WinUSB.Client(nativeBroker, deviceInformation);
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var address = config.TryGetValue("Address", (byte) 0xFF);
            if (address != 0xFF) {
                client = FEIG.Bus.GetInstance(client).CreateClient(address);
            }
            var transponderValidTime = config.TryGetValue("TransponderValidTime", 5500u);
            return new FEIG.CPR(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, 
                address, relaisTime, transponderValidTime, leadingZeros);
        }

        /// <summary>
        /// Accepts TCP only and builds the same FEIG.CPR device type as CreateFeigCPR. The address
        /// is passed to the device but never wraps the client in a bus.
        /// </summary>
        private Device CreateFeigMAX(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            var relaisTime = config.TryGetValue("RelaisTime", 2000u);
            if (relaisTime > 6553500) {
                throw new UnrecoverableDeviceException(string.Format("Value for 'RelaisTime' out of range for device (id={0})", config.Id));
            }
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 10001u);
                client = new TcpClient(ip, (int) port);
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var address = config.TryGetValue("Address", (byte) 0xFF);
            var transponderValidTime = config.TryGetValue("TransponderValidTime", 5500u);
            return new FEIG.CPR(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, 
               address, relaisTime, transponderValidTime, leadingZeros);
        }

        private Device CreateG7Access(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            if (config.Interface == DeviceInterface.LAN) {
                var transponderConfiguration = config.TransponderConfigurations?.SingleOrDefault();
                // When a transponder configuration exists, the flag is true if any locker segment
                // asks to write validity. Only when there is none does the "SetLockerInfo" setting
                // apply, defaulting to true.
                var setLockerConfiguration = transponderConfiguration?.Segments
                                                                    .Where(segment => segment.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex)
                                                                    .Any(segment => segment.WriteLockerValidity)
                                             ?? config.TryGetValue("SetLockerInfo", true);
                var ip = config.GetValue<string>("IP");
                var password = config.GetValue<string>("Password");
                var compatibilityMode = config.TryGetValue("CompatibilityMode", false);
                var verifyFingerprint = config.TryGetValue("VerifyFingerprint", false);
                if (compatibilityMode) {
                    // The compatibility variant takes neither the locker flag nor leadingZeros, so
                    // those settings have no effect in this mode.
                    return new LORRIVEX.G7.Access.Compatibility(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, 
                                                           ip, password, transponderConfiguration, verifyFingerprint);
                }
                return new LORRIVEX.G7.Access(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, 
                                         ip, password, transponderConfiguration, setLockerConfiguration, verifyFingerprint, leadingZeros);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateG7AdvancedAccess(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            if (config.Interface == DeviceInterface.LAN) {
                var transponderConfiguration = config.TransponderConfigurations?.SingleOrDefault();
                var setLockerConfiguration = transponderConfiguration?.Segments
                                                                    .Where(segment => segment.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex)
                                                                    .Any(segment => segment.WriteLockerValidity)
                                             ?? config.TryGetValue("SetLockerInfo", true);
                var ip = config.GetValue<string>("IP");
                var password = config.GetValue<string>("Password");
                var verifyFingerprint = config.TryGetValue("VerifyFingerprint", false);
                return new LORRIVEX.G7.AdvancedAccess(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, 
                                                 ip, password, transponderConfiguration, setLockerConfiguration, verifyFingerprint, leadingZeros);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateLORRIVEXAccess(DeviceConfigDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 8000u);
                // SingleOrDefault throws if more than one transponder configuration is assigned,
                // so these models accept at most one.
                var transponderConfiguration = config.TransponderConfigurations?.SingleOrDefault();
                return new LORRIVEX.DirectConnect.Access(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout,
                                                    ip, port, transponderConfiguration);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateLORRIVEXRelaxx(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 8237);
                var groupName = config.TryGetValue<string>("GroupName");
                // If no "Password" is configured, the literal "LORRIVEX" is used.
                var password = config.TryGetValue("Password", "LORRIVEX");
                return new LORRIVEX.Relaxx(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout,
                                      ip, port, password, groupName);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateLORRIVEXMaxxVend(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 8000u);
                var creditLimit = config.TryGetValue<decimal?>("CreditLimit");
                var isRevalueAllowed = config.IsRevalueAllowed ?? false;
                // Credit is used only when a purchasing type is present and equals Credit. A
                // missing type means no credit.
                var useCredit = config.SalePurchasingType.Map(type => type == SalePurchasingType.ConsumptionCredit).OrElse(false);
                return new LORRIVEX.GV6(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, config.Language, config.Region, requestTimeout,
                                   ip, port, useCredit, creditLimit, isRevalueAllowed);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateLORRIVEXVending6100Trugge(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 8000u);
                return new LORRIVEX.DirectConnect.Vending6100Trugge(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, 
                                                               ip, port);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateLORRIVEXVending6150(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 8000u);
                // "Modus" = 1 enables hopper mode. Any other value, including a missing one,
                // leaves it off.
                var hopperMode = config.TryGetValue("Modus", 0) == 1;
                var creditLimit = config.TryGetValue<decimal?>("CreditLimit");
                var isRevalueAllowed = config.IsRevalueAllowed ?? false;
                // With no configured idle timeout, the vending session falls back to 15 seconds.
                var idleTimeout = config.VendingIdleTimeout.OrElseGet(() => TimeSpan.FromSeconds(15));
                var useCredit = config.SalePurchasingType.Map(type => type == SalePurchasingType.ConsumptionCredit).OrElse(false);
                return new LORRIVEX.DirectConnect.Vending6100(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, config.Language, config.Region, requestTimeout, 
                                                         ip, port, useCredit, creditLimit, hopperMode, isRevalueAllowed, idleTimeout);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateG7Time(DeviceDto config, int requestTimeout, bool leadingZeros) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var password = config.GetValue<string>("Password");
                // "Modus" = 1 sets the unit flag, and every other value clears it. The same rule
                // applies to the time terminals below.
                var unit = config.TryGetValue("Modus", 0) == 1;
                var compatibilityMode = config.TryGetValue("CompatibilityMode", false);
                var verifyFingerprint = config.TryGetValue("VerifyFingerprint", false);
                // The configured value is in whole seconds. A missing value stays null, so the
                // device gets no pre/post active time instead of zero.
                TimeSpan? preActiveTime = config.TryGetValue<int?>("PreActiveTime").Map(value => TimeSpan.FromSeconds(value));
                TimeSpan? postActiveTime = config.TryGetValue<int?>("PostActiveTime").Map(value => TimeSpan.FromSeconds(value));
                if (compatibilityMode) {
                    return new LORRIVEX.G7.Time.Compatibility(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, config.Language, config.Region, preActiveTime, postActiveTime, requestTimeout, 
                                                         ip, password, unit, verifyFingerprint);
                }
                return new LORRIVEX.G7.Time(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, config.Language, config.Region, preActiveTime, postActiveTime, requestTimeout, 
                                       ip, password, unit, verifyFingerprint, leadingZeros);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateLORRIVEXTime6100(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 8000u);
                var displayPrice = config.TryGetValue("DisplayPrice", false);
                TimeSpan? preActiveTime = config.TryGetValue<int?>("PreActiveTime").Map(value => TimeSpan.FromSeconds(value));
                TimeSpan? postActiveTime = config.TryGetValue<int?>("PostActiveTime").Map(value => TimeSpan.FromSeconds(value));
                return new LORRIVEX.DirectConnect.Time6100(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, config.Language, config.Region, preActiveTime, postActiveTime, requestTimeout, 
                                                      ip, port, displayPrice);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateLORRIVEXTime6800(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 8000u);
                var unit = config.TryGetValue("Modus", 0) == 1;
                TimeSpan? preActiveTime = config.TryGetValue<int?>("PreActiveTime").Map(value => TimeSpan.FromSeconds(value));
                TimeSpan? postActiveTime = config.TryGetValue<int?>("PostActiveTime").Map(value => TimeSpan.FromSeconds(value));
                return new LORRIVEX.DirectConnect.Time6800(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, preActiveTime, postActiveTime, requestTimeout, 
                                                      ip, port, unit);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateLORRIVEXTime6802(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port1 = config.TryGetValue("Port1", 8000u);
                var port2 = config.TryGetValue("Port2", 8001u);
                var unit = config.TryGetValue("Modus", 0) == 1;
                TimeSpan? preActiveTime = config.TryGetValue<int?>("PreActiveTime").Map(value => TimeSpan.FromSeconds(value));
                TimeSpan? postActiveTime = config.TryGetValue<int?>("PostActiveTime").Map(value => TimeSpan.FromSeconds(value));
                return new LORRIVEX.DirectConnect.Time6802(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, preActiveTime, postActiveTime, requestTimeout, 
                                                      ip, port1, port2, unit);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateLORRIVEXTimeAxx(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 8000u);
                return new LORRIVEX.DirectConnect.TimeAxx(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, 
                                                     ip, port);
            }
            throw new UnsupportedInterfaceException(config);
        }

        /// <summary>
        /// Serial requires "COM-Port"; USB may omit it; explicit USB instead requires
        /// "SerialNumber". Exactly one of portName and serialNumber is set.
        /// </summary>
        private Device CreateLORRIVEXWriter(DeviceConfigDto config, string model, int requestTimeout) {
            string portName = null;
            string serialNumber = null;
            if (config.Interface == DeviceInterface.COM) {
                portName = config.GetValue<string>("COM-Port");
            } else if (config.Interface == DeviceInterface.VCP) {
                portName = config.TryGetValue<string>("COM-Port");
            } else if (config.Interface == DeviceInterface.USB) {
                serialNumber = config.GetValue<string>("SerialNumber");
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var transponderConfiguration = config.TransponderConfigurations?.SingleOrDefault();
            // Uses the single locker segment. SingleOrDefault throws if the transponder
            // configuration has more than one.
            var segmentConfig = transponderConfiguration?.Segments.SingleOrDefault(segment => segment.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex);
            // The segment's "MasterKey" wins. The device-level "MasterKey" setting is read only
            // when the segment has none or it is not a string.
            string masterKey = segmentConfig?.Configurations["MasterKey"] as string;
            if (masterKey == null) {
                masterKey = config.TryGetValue("MasterKey", (string) null);
            }
            // Without a locker segment, locker info writing defaults to off here, whereas the G7
            // access models default it to on.
            var setLockerConfiguration = segmentConfig?.WriteLockerValidity ?? config.TryGetValue("SetLockerInfo", false);
            var shouldBeep = config.TryGetValue<bool>("ShouldBeep", true);

            // The writer detects cards by polling for them.
            return new LORRIVEX.DirectConnect.Writer(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, model, portName, serialNumber, masterKey, true, shouldBeep,
                                                segmentConfig, transponderConfiguration?.Type, setLockerConfiguration);
        }

        private Device CreateLORRIVEXNetWriter(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            if (config.Interface == DeviceInterface.LAN) {
                var transponderConfiguration = config.TransponderConfigurations?.SingleOrDefault();
                var segmentConfig = transponderConfiguration?.Segments.Where(segment => segment.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex).ToList();
                // Distinct lets several locker segments agree on one key. If they name different
                // keys, SingleOrDefault throws and creation fails.
                var masterKeys = segmentConfig?.Select(segment => segment.Configurations["MasterKey"] as string).Distinct();
                string masterKey = masterKeys?.SingleOrDefault();
                if (masterKey == null) {
                    masterKey = config.TryGetValue("MasterKey", (string) null);
                }
                // With a transponder configuration but no locker segments, Any over the empty list
                // gives false and the "SetLockerInfo" setting is not consulted.
                var setLockerConfiguration = segmentConfig?.Any(segment => segment.WriteLockerValidity) ?? config.TryGetValue("SetLockerInfo", false);
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 8000u);
                var shouldBeep = config.TryGetValue<bool>("ShouldBeep", true);
                return new LORRIVEX.DirectConnect.NetWriter(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, ip, port, masterKey, shouldBeep, 
                                                       transponderConfiguration, setLockerConfiguration, leadingZeros);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateGenericHttpRelay(DeviceDto config, int requestTimeout) {
            return new HttpRelayDevice(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout);
        }

        private Device CreateGenericSerialRelay(DeviceDto config, int requestTimeout) {
            SerialClient client = null;

            // "Type" is required and selects which control line drives the relay: "DTR" or "RTS".
            var type = config.GetValue<string>("Type");
            var inverse = config.TryGetValue("Inverse", false);

            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    // The chosen line is set to its off level as part of building the client, so
                    // the relay starts released. inverse flips which level counts as off.
                    if (type == "DTR") {
                        serialClient.DtrEnable = SerialRelayDevice.Off(inverse);
                    } else if (type == "RTS") {
                        serialClient.RtsEnable = SerialRelayDevice.Off(inverse);
                    }
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }

            // The default hold time is 2000 ms, read as an unsigned 16-bit value.
            var relaisTime = TimeSpan.FromMilliseconds(config.TryGetValue("RelaisTime", (ushort) 2000));
            if (type == "DTR") {
                return new SerialRelayDevice.DTR(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, inverse, relaisTime);
            } else if (type == "RTS") {
                return new SerialRelayDevice.RTS(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, inverse, relaisTime);
            } else {
                // For any other "Type", the client built above is neither returned nor passed on.
                throw new UnrecoverableDeviceException(string.Format("Invalid type for device (id={0}, model={1}, type={2})", config.Id, config.Model, type));
            }
        }

        private Device CreateGigatekDT105(DeviceDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Gigatek.DT105(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout);
        }

        private Device CreateGlancetron1290(DeviceConfigDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            // The magnetic track to read defaults to 2 when "Track" is not set.
            var track = config.TryGetValue("Track", (byte) 2);
            return new Glancetron.JC1290(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, track);
        }

        private Device CreateHIDOmnikey5427(DeviceConfigDto config, int requestTimeout) {
            PCSC.Client pcsc;

            if (config.Interface == DeviceInterface.USB) {
                const ushort VID = 0x076B;
                const ushort PID = 0x5427;

                var vid = config.TryGetValue("VID", VID);
                var pid = config.TryGetValue("PID", PID);

                var serialNumber = config.TryGetValue<string>("SerialNumber");

                var deviceId = "VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4");
                var deviceInformation = DeviceUtils.GetDevices(DeviceUtils.GUID_DEVCLASS_SMARTCARDREADER)
                                                   .SingleOrDefault(device => device.HardwareId.Contains(deviceId, StringComparison.OrdinalIgnoreCase)
                                                                              && serialNumber.IsNullOrEquals(device.SerialNumber, StringComparison.OrdinalIgnoreCase));
                if (deviceInformation == null) {
                    throw new Exception(string.Format("Unable to find device (id={0})", deviceId));
                }

                pcsc = new PCSC.Client(nativeBroker, deviceInformation, config.Id);
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new HIDGlobal.Omnikey5427(deviceManagerService, settingsService, eventBroker, pcsc, config.Id, config.Name, requestTimeout);
        }

        private Device CreateHoneywellMS9520(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                // These readers use 7 data bits, space parity and two stop bits, unlike the 8N1
                // settings used elsewhere.
                client = CreateSerialClient(config, DeviceUtils.GUID_DEVINTERFACE_COMPORT, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 7;
                    serialClient.Parity = Parity.Space;
                    serialClient.StopBits = StopBits.Two;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Honeywell.MS9520(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateHoneywellVoyager1250(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, DeviceUtils.GUID_DEVINTERFACE_COMPORT, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Honeywell.Voyager1250(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateHoneywellMS7580(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, DeviceUtils.GUID_DEVINTERFACE_COMPORT, serialClient => {
                    serialClient.BaudRate = 115200;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Honeywell.MS7580(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateHoneywellMS7680(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, DeviceUtils.GUID_DEVINTERFACE_COMPORT, serialClient => {
                    serialClient.BaudRate = 115200;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Honeywell.MS7680(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateHoneywellMS7120(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, DeviceUtils.GUID_DEVINTERFACE_COMPORT, serialClient => {
                    serialClient.BaudRate = 115200;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Honeywell.MS7120(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateHoneywellMS9540(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, DeviceUtils.GUID_DEVINTERFACE_COMPORT, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 7;
                    serialClient.Parity = Parity.Space;
                    serialClient.StopBits = StopBits.Two;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Honeywell.MS9540(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateHPEngageCEM60D(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            // This model is driven by the Newland CM60 device class.
            return new Newland.CM60(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateHPEngageHSNNL03(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            // This model is driven by the same Newland HR52 device class as CreateNewlandHR52.
            return new Newland.HR52(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateIDTronicLF(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client;
            var shouldBeep = false;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 10001);
                // Beeping can only be enabled over TCP. Serial and USB always pass false.
                shouldBeep = config.TryGetValue<bool>("ShouldBeep", true);
                // The client is registered on a shared local server instance per port, keyed by
                // the reader's resolved IPv4 address. The reader connects to this manager, not the
                // other way round.
                client = TcpServer.GetInstance(port).CreateClient(ip.Resolve(System.Net.Sockets.AddressFamily.InterNetwork));
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var relaisTime = config.TryGetValue("RelaisTime", 2000u);
            if (relaisTime > 6553500) {
                throw new UnrecoverableDeviceException(string.Format("Value for 'RelaisTime' out of range for device (id={0})", config.Id));
            }
            // Only an RFID transponder configuration is taken. SingleOrDefault throws if more than
            // one RFID configuration exists.
            var transponderConfiguration = config.TransponderConfigurations?.SingleOrDefault(c => c.Type == DeviceDataCarrierType.Hitag1S);
            return new IDTronic.LF(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, relaisTime, requestTimeout, shouldBeep,
                                   leadingZeros, transponderConfiguration);
        }

        private Device CreateIDTronicInfo6000(DeviceDto config, int requestTimeout, bool leadingZeros) {
            if (config.Interface == DeviceInterface.LAN) {
                // All four settings are required. The active times are whole seconds, so, for
                // example, 5 becomes a 5 s TimeSpan.
                var serverPort = config.GetValue<int>("ServerPort");
                var currentIP = config.GetValue<string>("IP");
                var preActiveTime = TimeSpan.FromSeconds(config.GetValue<int>("PreActiveTime"));
                var postActiveTime = TimeSpan.FromSeconds(config.GetValue<int>("PostActiveTime"));
                var client = TcpServer.GetInstance(serverPort).CreateClient(currentIP);
                return new IDTronic.Info6000(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, preActiveTime, postActiveTime, requestTimeout, leadingZeros);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateIvreaLettore(DeviceDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", (uint) 2001);
                client = new TcpClient(ip, (int) port);
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Ivrea.Lettore(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout);
        }

        private Device CreateNewlandFR40(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Newland.FR40(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateNewlandHR52(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Newland.HR52(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreatePromagER750(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            if (config.Interface == DeviceInterface.LAN) {
                // IP is optional here. The device gets both the command port (default 2167) and a
                // shared local server on the event port (default 2168).
                var ip = config.TryGetValue<string>("IP");
                var port = config.TryGetValue("Port", 2167);
                var eventPort = config.TryGetValue("Event-Port", 2168);
                var shouldBeep = config.TryGetValue("ShouldBeep", true);
                var relaisTime = config.TryGetValue("RelaisTime", (ushort) 2000);
                var client = TcpServer.GetInstance(eventPort).CreateClient(ip);
                return new Promag.ER750(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, ip, port, relaisTime, requestTimeout, shouldBeep, leadingZeros);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreatePromagFL20(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Promag.FL20(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreatePromagGP20(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Promag.GP20(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreatePromagMF7(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Promag.MF7(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreatePromagPCR300(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Promag.PCR300(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreatePSTecControl(DeviceDto config, int requestTimeout, bool leadingZeros) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                var relaisTime = config.TryGetValue("RelaisTime", (ushort) 3000);
                return new PSTec.Control(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, ip, port, relaisTime, leadingZeros);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreatePSTecReader(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                var relaisTime = config.TryGetValue("RelaisTime", (ushort) 3000);
                return new PSTec.Reader(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, ip, port, relaisTime, leadingZeros);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateRFIDeasPcProx(DeviceConfigDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.TryGetValue("Port", 10001u);
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var shouldBeep = config.TryGetValue("ShouldBeep", true);
            return new RFIDeas.pcProx(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, shouldBeep);
        }

        private Device CreateRogerEPSO2(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            // "Address" defaults to 0. EM_40 then addresses the reader through a shared bus, EM_32
            // uses the MF device, and EM_31 the EM device directly.
            var address = config.TryGetValue("Address", (byte) 0);
            var shouldBeep = config.TryGetValue("ShouldBeep", false);
            var relaisTime = config.TryGetValue("RelaisTime", (ushort) 2000);
            if (config.Model == DeviceModel.RogerPRT64MF) {
                return new Roger.MF(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, address, relaisTime, shouldBeep, leadingZeros);
            }
            if (config.Model == DeviceModel.RogerPR80) {
                client = Roger.EPSO2.Bus.GetInstance(client).CreateClient(address);
            }
            return new Roger.EM(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, address, relaisTime, shouldBeep, leadingZeros);
        }

        /// <summary>
        /// No link is built here. The configured paths are handed to the device unchanged, and all
        /// five are required.
        /// </summary>
        private Device CreateSmartXChange(DeviceConfigDto config, int requestTimeout) {
            var pathPersons = config.GetValue<string>("PathPersons");
            var pathAccessLog = config.GetValue<string>("PathAccessLog");
            var pathPermissions = config.GetValue<string>("PathPermissions");
            var pathPermissionDenied = config.GetValue<string>("PathPermissionDenied");
            var pathPermissionGranted = config.GetValue<string>("PathPermissionGranted");
            return new SimonsVoss.SmartXChange(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, 
                                               pathPersons, pathPermissions, pathAccessLog, pathPermissionGranted, pathPermissionDenied);
        }

        private Device CreateTeratronikUCardEasy(DeviceConfigDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 19200;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var track = config.TryGetValue("Track", (byte) 2);
            var verifyChecksum = config.TryGetValue("VerifyChecksum", true);
            return new Teratronik.UCardEasy(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, track, verifyChecksum);
        }

        private Device CreateTMaxManager(DeviceDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new TMax.Manager(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, config.BenefitAssignments);
        }

        private Device CreateTruggeIQ(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var rxPort = config.GetValue<int>("RX-Port");
                var txPort = config.GetValue<int>("TX-Port");
                // The UDP client sends to TX-Port and listens on RX-Port. Both must be configured.
                var client = CreateUdpClient(ip, txPort, rxPort);
                return new Trugge.IQ(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateOnfitAccessUnit(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var username = config.GetValue<string>("Username");
                var password = config.GetValue<string>("Password");
                var relaisTime = config.TryGetValue("RelaisTime", (ushort) 5000);
                var mode = config.TryGetValue("Mode", Onfit.AccessUnit.Mode.Sync);
                // Entrance times are passed only when their use is enabled. Otherwise the device
                // gets null.
                var entranceTimes = config.UseEntranceTimes ? config.EntranceTimes : null;
                return new Onfit.AccessUnit(deviceManagerService, settingsService, eventBroker, config.Id, config.Name, requestTimeout, ip, username, password, mode, entranceTimes, relaisTime);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateFrankeSpectra(DeviceDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.LAN) {
                var ip = config.GetValue<string>("IP");
                var port = config.GetValue<uint>("Port");
                client = new TcpClient(ip, (int) port);
            } else if (config.Interface == DeviceInterface.COM
                    || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var useCredit = config.SalePurchasingType.Map(type => type == SalePurchasingType.ConsumptionCredit).OrElse(false);
            return new Franke.Spectra(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, useCredit, config.VendingIdleTimeout);
        }

        private Device CreateAMI(DeviceDto config, int requestTimeout) {
            if (config.Interface == DeviceInterface.LAN) {
                var waiterNumber = config.TryGetValue("WaiterNumber", (byte) 0);
                // Waiter numbers above 99 are rejected as unrecoverable, so the connect thread
                // does not retry them.
                if (waiterNumber > 99) {
                    throw new UnrecoverableDeviceException("Invalid waiter number!");
                }
                string effectiveProductId = null;
                if (config.Task == DeviceTask.Vending) {
                    // Single() throws unless exactly one assignment exists. A vending or ticketing
                    // device therefore needs exactly one product or benefit. Other tasks pass no
                    // product id.
                    effectiveProductId = config.ProductAssignments.Single().ProductId;
                } else if (config.Task == DeviceTask.Ticketing) {
                    effectiveProductId = config.BenefitAssignments.Single().Name;
                }

                var ip = config.GetValue<string>("IP");
                var rxPort = config.GetValue<int>("RX-Port");
                var txPort = config.GetValue<int>("TX-Port");
                var client = CreateUdpClient(ip, txPort, rxPort);
                return new AUG.AMI(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, config.Task, config.Language, config.Region, config.DisplayTexts, requestTimeout, waiterNumber, 
                                   effectiveProductId, config.SaleConfirmationType, config.VendingIdleTimeout, config.VendingProductDrawTimeout);
            }
            throw new UnsupportedInterfaceException(config);
        }

        private Device CreateGraposGrapiVit(DeviceDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 2400;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var waiterNumber = config.TryGetValue("WaiterNumber", (ushort) 0);
            // The value is read as ushort so that anything above 255 can be rejected before
            // Convert.ToByte narrows it.
            if (waiterNumber > byte.MaxValue) {
                throw new UnrecoverableDeviceException("Invalid waiter number!");
            }
            string effectiveProductId = null;
            if (config.Task == DeviceTask.Vending) {
                effectiveProductId = config.ProductAssignments.Single().ProductId;
            } else if (config.Task == DeviceTask.Ticketing) {
                effectiveProductId = config.BenefitAssignments.Single().Name;
            }
            byte? address = null;
            var verifyChecksum = false;
            // "Mode" and "Protocol" are required. Address and checksum settings are read only for
            // the external protocol; otherwise the address stays null.
            var mode = config.GetValue<WMF.EProtokoll.Mode>("Mode");
            var protocol = config.GetValue<WMF.EProtokoll.Protocol>("Protocol");
            if (protocol == WMF.EProtokoll.Protocol.External) {
                address = config.TryGetValue("Address", (byte) 0);
                // Addresses 0 to 9 are accepted. The default 0 is within range.
                if (address > 9) {
                    throw new UnrecoverableDeviceException("Invalid address!");
                }
                verifyChecksum = config.TryGetValue("VerifyChecksum", false);
            }
            return new WMF.EProtokoll.Device(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, config.Task, requestTimeout, 
                                             protocol, address, mode, verifyChecksum, effectiveProductId, Convert.ToByte(waiterNumber), config.VendingIdleTimeout, config.VendingProductDrawTimeout);
        }

        private Device CreateWMF(DeviceDto config, int requestTimeout) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            var waiterNumber = config.TryGetValue("WaiterNumber", (ushort) 0);
            if (waiterNumber > byte.MaxValue) {
                throw new UnrecoverableDeviceException("Invalid waiter number!");
            }
            string effectiveProductId = null;
            if (config.Task == DeviceTask.Vending) {
                effectiveProductId = config.ProductAssignments.Single().ProductId;
            } else if (config.Task == DeviceTask.Ticketing) {
                effectiveProductId = config.BenefitAssignments.Single().Name;
            }
            byte? address = null;
            var verifyChecksum = false;
            var mode = config.GetValue<WMF.EProtokoll.Mode>("Mode");
            var protocol = config.GetValue<WMF.EProtokoll.Protocol>("Protocol");
            if (protocol == WMF.EProtokoll.Protocol.External) {
                address = config.TryGetValue("Address", (byte) 0);
                if (address > 9) {
                    throw new UnrecoverableDeviceException("Invalid address!");
                }
                verifyChecksum = config.TryGetValue("VerifyChecksum", false);
            }
            return new WMF.EProtokoll.Device(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, config.Task, requestTimeout,
                                             protocol, address, mode, verifyChecksum, effectiveProductId, Convert.ToByte(waiterNumber), config.VendingIdleTimeout, config.VendingProductDrawTimeout);
        }

        private Device CreateYokoEP8280(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Yoko.EP8280(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateZebraDS2208(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Zebra.DS2208(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        private Device CreateZebraSE4720(DeviceConfigDto config, int requestTimeout, bool leadingZeros) {
            BaseClient client = null;
            if (config.Interface == DeviceInterface.COM
                || config.Interface == DeviceInterface.VCP) {
                client = CreateSerialClient(config, serialClient => {
                    serialClient.BaudRate = 9600;
                    serialClient.DataBits = 8;
                    serialClient.Parity = Parity.None;
                    serialClient.StopBits = StopBits.One;
                });
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            return new Zebra.SE4720(deviceManagerService, settingsService, eventBroker, client, config.Id, config.Name, requestTimeout, leadingZeros);
        }

        /// <summary>
        /// Uses the USB device class for the VID/PID or port-name lookup. Readers that appear as
        /// COM ports pass the COM-port class through the other overload.
        /// </summary>
        private SerialClient CreateSerialClient(DeviceConfigDto config, Action<SerialClient> configure) {
            return CreateSerialClient(config, DeviceUtils.GUID_DEVINTERFACE_USB_DEVICE, configure);
        }

        private SerialClient CreateSerialClient(DeviceConfigDto config, Guid classGuid, Action<SerialClient> configure) {
            SerialClient client;
            if (config.Interface == DeviceInterface.COM) {
                client = new SerialClient(config.GetValue<string>("COM-Port"));
            } else if (config.Interface == DeviceInterface.VCP) {
                string portName;
                ushort vid, pid;
                // For USB, "COM-Port" takes precedence. VID and PID are used only when no port
                // name is configured, and both must be present.
                if (config.TryGetValue("COM-Port", out portName)) {
                    var deviceInformation = DeviceUtils.GetDevices(classGuid).SingleOrDefault(device => device.PortName == portName);
                    if (deviceInformation == null) {
                        throw new Exception(string.Format("Unable to find device (port={0})", portName));
                    }
                    client = new VirtualSerialClient(nativeBroker, deviceInformation);
                } else if (config.TryGetValue("VID", out vid) && config.TryGetValue("PID", out pid)) {
                    var deviceId = "VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4");
                    // SingleOrDefault throws if more than one device with this VID/PID is
                    // attached. The COM-Port form can select one of several identical devices.
                    var deviceInformation = DeviceUtils.GetDevices(classGuid).SingleOrDefault(device => device.HardwareId.Contains(deviceId, StringComparison.OrdinalIgnoreCase));
                    if (deviceInformation == null) {
                        throw new Exception(string.Format("Unable to find device (id={0})", deviceId));
                    }
                    client = new VirtualSerialClient(nativeBroker, deviceInformation);
                } else {
                    // USB without "COM-Port" or a VID/PID pair cannot be located and fails at
                    // creation time.
                    throw new InvalidConfigrationException(config);
                }
            } else {
                throw new UnsupportedInterfaceException(config);
            }
            if (configure != null) {
                // configure runs before the client is returned to the device, so line settings are
                // in place before the device opens the port.
                configure(client);
            }
            return client;
        }

        private UdpClient CreateUdpClient(string host, int txPort, params int[] rxPorts) {
            var client = new UdpClient(host, txPort);
            // Each listed port gets its own receiver on the same client. The single RX port of the
            // callers gives one receiver.
            rxPorts.ForEach(rxPort => client.AddReceiver(rxPort));
            return client;
        }

        #endregion

        #region Helper

        private bool IsChanged(DeviceDto config, IDevice device) {
            // Only a strictly newer server timestamp counts as a change. An equal or older one
            // keeps the existing device.
            return config.LastModified > device.LastModified;
        }

        private bool IsRelatedDevice(DeviceDto config, long id) {
            return config.RelatedReaderDevice != null && config.RelatedReaderDevice.Id == id;
        }

        /// <summary>
        /// By default the device must exist and be open, so commands fail with
        /// InvalidOperationException and are handled as failed commands. Passing requireOpen false
        /// allows a closed device, and passing both false allows null.
        /// </summary>
        private T GetDeviceById<T>(long id, bool requireOpen = true, bool requireNotNull = true) where T : IDevice {
            lock (devices) {
                // OfType filters by capability, so an id that belongs to a device without
                // interface T is reported as not found.
                var device = devices.OfType<T>().SingleOrDefault(dev => dev.Id == id);
                if (requireNotNull && device == null) {
                    throw new InvalidOperationException(string.Format("Device (id={0}) not found!", id));
                }
                if (requireOpen && (device == null || !device.IsOpen)) {
                    throw new InvalidOperationException(string.Format("Device (id={0}) not connected!", id));
                }
                return device;
            }
        }

        /// <summary>
        /// Reconciles server status with this manager. Unknown devices are reported closed unless
        /// already closed, disabled devices are removed, and a mismatch asks the device to report
        /// its current state.
        /// </summary>
        private void VerifyDeviceStatus(IDevice device, DeviceStatusDto deviceInfo) {
            if (device == null) {
                if (deviceInfo.Status != ConnectionStatus.Offline) {
                    deviceManagerService.UpdateDeviceStatus(deviceInfo.DeviceId, ConnectionStatus.Offline);
                }
            } else {
                if (!deviceInfo.IsEnabled) {
                    // The device is closed and dropped. A later UpdateDevices creates it again
                    // only if the configuration's LastModified no longer matches.
                    RemoveDevice(device);
                } else {
                    var connectionStatus = device.IsOpen ? ConnectionStatus.Online : ConnectionStatus.Offline;
                    if (deviceInfo.Status != connectionStatus) {
                        device.UpdateStatus();
                    }
                }
            }
        }

        #endregion

        #region Connecting

        private void StartConnect() {
            // A second call while the thread is running does nothing. StopConnect clears the field
            // to allow a new start.
            if (connectThread == null) {
                connectThread = new Thread(DoConnect) {
                                  Name = "Connect Thread"
                              };
                connectThread.Start();
            }
        }

        private void StopConnect() {
            if (connectThread != null) {
                try {
                    connectThread.Abort();
                } catch (ThreadAbortException) {
                    // Nothing to do...
                } finally {
                    // The field is cleared even if Abort throws, so StartConnect can create a new
                    // thread afterwards.
                    connectThread = null;
                }
            }
        }

        /// <summary>
        /// Opens or reconnects queued devices. A device stays in the set until it succeeds or fails
        /// unrecoverably, so ordinary failures are retried on each pass about a second apart.
        /// </summary>
        private void DoConnect() {
            while (true) {
                try {
                    lock (connectDevices) {
                        // The thread waits only when the set is empty. Connect pulses after
                        // adding, and Wait releases the lock so Connect can enter.
                        if (connectDevices.Count == 0) {
                            Monitor.Wait(connectDevices);
                        }
                        foreach (var device in connectDevices.ToArray()) {
                            try {
                                // A device marked through Reconnect is reconnected instead of
                                // opened. The mark is cleared only after success.
                                if (reconnectDevices.Contains(device.Id)) {
                                    device.Reconnect();
                                } else {
                                    device.Open();
                                }
                                connectDevices.Remove(device);
                                reconnectDevices.Remove(device.Id);
                                // Recovery is logged only for a device that previously failed, and
                                // clearing the mark lets queued commands for it run again.
                                if (failedConfigurations.Contains(device.Id)) {
                                    logger.InfoFormat("Device (id={0}) has recovered", device.Id);
                                    failedConfigurations.Remove(device.Id);
                                }
                            } catch (UnrecoverableDeviceException e) {
                                logger.Fatal(String.Format("Error opening device (id={0})", device.Id), e);
                                // Close removes the device from both sets, so it is not tried
                                // again until the next configuration update or reconnect.
                                Close(device);
                            } catch (Exception e) {
                                if (!failedConfigurations.Contains(device.Id)) {
                                    logger.Error(String.Format("Error opening device (id={0})", device.Id), e);
                                }
                                // A marked configuration makes ExecuteCommand skip commands for
                                // this device. Only the first failure is logged at error level.
                                failedConfigurations.Add(device.Id);
                            }
                        }
                    }
                } catch (ThreadAbortException) {
                    break;
                } catch (Exception e) {
                    logger.Warn("Unknown error while connecting!", e);
                }
                // Read outside the lock. The sleep happens without holding connectDevices, so
                // Connect and Close are not blocked during the pause.
                if (connectDevices.Count > 0) {
                    var delay = TimeSpan.FromSeconds(1);
                    if (logger.IsVerboseEnabled()) {
                        logger.VerboseFormat("Connecting devices... (sleep={0}ms)", delay.TotalMilliseconds);
                    }
                    Thread.Sleep(delay);
                }
            }
        }

        #endregion

        #region Polling

        /// <summary>
        /// Backoff by consecutive failures: attempts 0–9 wait 1 s (10 s in total), 10–14 wait 10 s
        /// (50 s), 15–24 wait 1 min (10 min), and 25 onwards wait 5 min. attempts is always
        /// incremented on return.
        /// </summary>
        private TimeSpan GetDelay(ref int attempts) {
            try {
                if (attempts < 10) {
                    // After first collection = 10 sec
                    return TimeSpan.FromSeconds(1);
                }
                if (attempts < 15) {
                    // Next 5 collections = 50 sec
                    return TimeSpan.FromSeconds(10);
                } else if (attempts < 25) {
                    // Next 10 collections = 10 min
                    return TimeSpan.FromMinutes(1);
                }
                // All further attempts with 5min frequency
                return TimeSpan.FromMinutes(5);
            } finally {
                attempts++;
            }
        }

        /// <summary>
        /// Logging off is best effort. A failure is only logged, so shutdown continues.
        /// </summary>
        private void Logoff() {
            try {
                deviceManagerService.Logoff();
            } catch (Exception e) {
                logger.Warn("Error logging off!", e);
            }
        }

        #endregion

    }

}
