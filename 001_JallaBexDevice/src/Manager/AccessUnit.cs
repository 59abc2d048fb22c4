/*
 * Connects to an access unit, subscribes to its events and runs a long-running polling loop that
 * handles each card entry. For each card it sends an identification request to the server and
 * waits for the answer; in Automation mode it then triggers the device's "Unlock" or "Deny"
 * automation. In Sync mode, Initialize and Sync read the device's XML configuration, fetch server
 * data for its version, optionally back up the XML and push the merged result back. Close cancels
 * polling and unsubscribes, then waits on a handle; a continuation of the polling task calls
 * base.Close and sets that handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RestSharp;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.AccessUnit;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    public static class Onfit
    {
        public class AccessUnit : Manager.Device, IInitializingDevice, IRelayDevice
        {
            public enum Mode
            {
                Automation,
                [Obsolete("Old integration, will be removed soon!")]
                Sync
            }

            /// <summary>
            /// Built once from address and credentials; every device call goes through this client.
            /// </summary>
            private readonly JallaBex.Device.IO.AccessUnitClient client;
            private readonly List<DeviceEntranceTimeDto> entranceTimes;
            private readonly UInt16 relaisTime;
            private readonly Mode mode;

            /// <summary>
            /// Exists only while Close runs. ShutdownPolling reads its reconnect flag and signals
            /// it; when polling ends without Close, it is null and base.Close gets reconnect false.
            /// </summary>
            private CloseWaitHandle handleShutdown;
            private Subscription subscription;
            /// <summary>
            /// Set by StartPolling and cleared by ShutdownPolling. StopPolling treats "not null and
            /// not cancelled" as "polling is running".
            /// </summary>
            private CancellationTokenSource pollingTokenSource;

            public AccessUnit(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout, string address, string username, string password, Mode mode, List<DeviceEntranceTimeDto> entranceTimes, UInt16 relaisTime) : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
            {
                client = new JallaBex.Device.IO.AccessUnitClient(address, username, password);
                this.entranceTimes = entranceTimes;
                this.relaisTime = relaisTime;
                this.mode = mode;
            }

            protected override void Open(bool reconnect)
            {
                try
                {
                    SystemInformation result = client.GetSystemInformation();
                    UpdateDeviceInformation(result.Variant + " (Firmware " + result.FirmwareVersion + "; Hardware Rev. " + result.HardwareVersion + "; Serial No. " + result.SerialNumber + ")");
                }
                catch (Exception ex)
                {
                    // A failed information query is only logged, so opening still continues.
                    HandleException(log4net.Core.Level.Warn, "Error determining device information!", ex);
                }

                // The subscription must exist before polling starts because the loop pulls with
                // it. The continuation runs however the task ends: cancelled, faulted or finished.
                subscription = client.Subscribe();
                StartPolling().ContinueWith(t => ShutdownPolling(t));

                base.Open(reconnect);
            }

            protected override void Close(bool reconnect)
            {
                // Created before polling is cancelled, so the continuation finds it and can signal
                // it.
                handleShutdown = new CloseWaitHandle(reconnect);

                try
                {
                    // True only if this call cancelled a running loop. Only then does Close expect
                    // ShutdownPolling to set the handle, so it waits only in that case.
                    bool pollingStopped = StopPolling();

                    // An unsubscribe failure is swallowed so the wait and cleanup still happen.
                    Try.Catch<Exception>(() => client.Unsubscribe(subscription));

                    if (pollingStopped)
                    {
                        // Blocks until ShutdownPolling has run base.Close and set the handle.
                        handleShutdown.WaitOne();
                    }

                    subscription = null;
                }
                finally
                {
                    // Runs even if the wait throws. Clearing the field makes a later
                    // ShutdownPolling use reconnect false and skip Set.
                    handleShutdown.Dispose();
                    handleShutdown = null;
                }
            }

            public void ActivateRelay(ActivateRelayCommand command)
            {
                // The relay name is fixed, and the command argument is not read.
                string relayName = "relay1";
                client.SetOutput(relayName, OutputState.On);
                // Thread.Sleep takes milliseconds, so a UInt16 holds the relay on for at most
                // 65535 ms, about 65.5 s. This blocks the calling thread.
                Thread.Sleep(relaisTime);
                client.SetOutput(relayName, OutputState.Off);
            }

            public void ReadRelayInfo(ReadRelayInfoCommand command)
            {
                throw new NotSupportedException();
            }

            public bool Initialize(Command command)
            {
                // Initialize writes a configuration backup; the public Sync() does not.
                return Sync(true);
            }

            public bool Sync()
            {
                return Sync(false);
            }

            private void OnCardNumberDetected(IO.AccessUnit.Event.CardEntered request)
            {
                CardIdentificationRequestDto requestDto = new CardIdentificationRequestDto()
                {
                    CardInformation = ConvertCardNumber(request.CardNumber),
                    CardType = CardType.Number
                };

                // In Sync mode, cards the device reports as invalid are only logged and never sent
                // to the server.
                if (mode == Mode.Sync && !request.IsValid)
                {
                    logger.WarnFormat("Unauthorized card detected: '{0}'", requestDto.ToString());
                    return;
                }
                else
                {
                    logger.DebugFormat("Requested identification for card '{0}'", requestDto.ToString());
                }
                bool isAuthorized = false;

                // Wait blocks the polling thread until the server answers, so cards are handled
                // one at a time. isAuthorized is set by a callback before it is read.
                SendEventAsync(requestDto, response =>
                {
                    isAuthorized = true;
                    return;
                }, (List<JallaBex.API.ErrorResponse> errors) =>
                {
                    errors.ForEach(e =>
                    {
                        logger.Error(e.Message);
                    });

                    // On errors, authorization falls back to emergency-mode handling when the
                    // errors qualify; otherwise access is denied.
                    isAuthorized = IsHandledByEmergencyMode(errors) ? HandleEmergencyMode() : false;
                    return;
                }).Wait();

                // Only Automation mode gets a device reaction here; Sync mode only reports the
                // card.
                if (mode == Mode.Automation)
                {
                    if (isAuthorized)
                    {
                        client.TriggerAutomation("Unlock");
                    }
                    else
                    {
                        client.TriggerAutomation("Deny");
                    }
                }
            }

            private void ProcessEvents(List<IO.AccessUnit.Event> events)
            {
                foreach (var e in events)
                {
                    // Other event types are ignored.
                    if (e is IO.AccessUnit.Event.CardEntered)
                    {
                        OnCardNumberDetected((IO.AccessUnit.Event.CardEntered)e);
                    }
                }
            }

            private bool Sync(bool backupConfiguration)
            {
                // In Automation mode nothing is synchronised, and the method returns true.
                if (mode == Mode.Sync) 
                {
                    System.Xml.Linq.XDocument configuration = client.GetConfiguration();
                    // If the root has no Version attribute, .Value throws NullReferenceException;
                    // a non-numeric value throws FormatException.
                    int version = Int32.Parse(configuration.Root.Attribute("Version").Value);
                    var data = GetSyncData(version);

                    if (backupConfiguration)
                    {
                        // Write XML into backup folder
                        string assemblyPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                        string backupFolder = PathUtils.Combine(assemblyPath, "Backup", "Onfit");
                        // The file name has the form "{Id}.{Name}.{timestamp as
                        // yyyyMMddHHmmss}.xml", so repeated backups of one device differ only by
                        // time.
                        string backupFile = PathUtils.Combine(backupFolder, string.Format("{0}.{1}.{2:yyyyMMddHHmmss}.xml", Id, Name, Now));

                        if (!Directory.Exists(backupFolder))
                        {
                            Directory.CreateDirectory(backupFolder);
                        }

                        // Saved before Configure, so the backup holds the configuration as it was
                        // before the sync.
                        configuration.Save(backupFile);
                    }

                    // The device's own configuration document is sent back together with the
                    // server's users and time profiles and the constructor's entrance times.
                    client.Configure(configuration, data.Users, entranceTimes, data.TimeProfiles);
                }

                return true;
            }

            private OnfitSyncResponseDto GetSyncData(int version)
            {
                var request = CreateRequest("/rest-api/device/onfit/sync", Method.GET);
                request.AddQueryParameter("deviceId", this.Id.ToString());
                request.AddQueryParameter("version", version.ToString());
                // The device id and the configuration version are passed as query parameters.
                return Execute<OnfitSyncResponseDto>(request);
            }

            private string ConvertCardNumber(string cardNumber)
            {
                return LittleEndianConverter.ToDecimalString(cardNumber);
            }

            private Task StartPolling()
            {
                pollingTokenSource = new CancellationTokenSource();
                CancellationToken pollingToken = pollingTokenSource.Token;
                // LongRunning requests a dedicated thread, because the loop blocks while pulling.
                return Task.Factory.StartNew(() =>
                {
                    while (!pollingToken.IsCancellationRequested)
                    {
                        try
                        {
                            // The token is passed to the pull, so Cancel ends the wait with
                            // OperationCanceledException and exits the loop. Timeouts are logged
                            // and retried, while any other exception faults the task.
                            var result = client.PullAsync(subscription, pollingToken).WaitForResult();
                            ProcessEvents(result.Events);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (TimeoutException ex)
                        {
                            logger.Warn("Timeout while polling!", ex);
                        }
                    }
                }, pollingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            private void ShutdownPolling(Task task)
            {
                try
                {
                    if (task.Exception != null)
                    {
                        logger.Error("Error during polling!", task.Exception);
                    }

                    // Uses the reconnect flag from Close if Close started this shutdown.
                    base.Close(handleShutdown != null ? handleShutdown.IsReconnect : false);
                    pollingTokenSource = null;

                    if (task.Exception != null)
                    {
                        // Connection loss is reported only for a faulted task, after base.Close.
                        OnConnectionLost();
                    }
                }
                finally
                {
                    if (handleShutdown != null)
                    {
                        // Set in finally so Close never waits forever, even if base.Close throws.
                        handleShutdown.Set();
                    }
                }
            }

            private bool StopPolling()
            {
                // Returns true only on the first cancellation; a second call returns false.
                if (pollingTokenSource != null && !pollingTokenSource.IsCancellationRequested)
                {
                    pollingTokenSource.Cancel();
                    return true;
                }

                return false;
            }

            [DataContract]
            class CardIdentificationRequestDto : CardIdentificationEventDto
            {
                /// <summary>
                /// Routes identification requests to the device-specific endpoint.
                /// </summary>
                public override string Url { get { return "/rest-api/device/onfit/identification"; } }
            }
        }
    }
}
