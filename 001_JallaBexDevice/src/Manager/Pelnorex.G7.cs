/*
 * Runs a device over a WebSocket JSON protocol. The abstract G7 device opens a Client, logs in,
 * checks the device's active application and firmware, then subscribes to the App.* event family.
 * The nested Client turns commands into JSON and parks a wait handle per command Id in
 * requestHandler. Incoming text is parsed off the receive path, matched to a message type by its
 * Cmd name, and then either wakes the waiting sender or goes to EventReceived subscribers. Open
 * must connect, authenticate, validate and register in that order, and Close always disconnects. A
 * heartbeat timer started after login keeps the session alive at the interval the device requests.
 */
using log4net.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.G7;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Timers;

namespace JallaBex.Device.Manager
{
  
    public static partial class LORRIVEX
    {
        public abstract partial class G7 : Device
        {
            /// <summary>
            /// Chosen once at construction and passed to every card number conversion, so it cannot
            /// change without recreating the device.
            /// </summary>
            private readonly bool leadingZeros;
            /// <summary>
            /// One client per device instance, created in the constructor and reused across every
            /// Open and Close cycle, so reconnecting reuses its wait table and timer.
            /// </summary>
            protected readonly G7.Client client;

            private const string MEDIA_TYPE_WIEGAND = "WIEGAND";
            private const string MEDIA_TYPE_BARCODE = "BARCODE";
            private const string MEDIA_TYPE_PIN = "PIN";

            /// <summary>
            /// Name the device's active application must match, ignoring case, or validation fails;
            /// it is also the application that RestartApplication re-activates.
            /// </summary>
            protected abstract string Application { get; }

            /// <summary>
            /// Holds the exact wrapper delegates added to client.EventReceived, because the lambdas
            /// built in RegisterReceiver&lt;T&gt; can only be unsubscribed through the same
            /// delegate instances.
            /// </summary>
            private readonly List<Client.EventHandler> listReceiver = new List<Client.EventHandler>();

            public G7(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker,
              long id, string name, int requestTimeout, string address, string password, bool leadingZeros)
              :
              base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
            {
                this.leadingZeros = leadingZeros;
                this.client = new G7.Client(this.GetType(), address, password);
                // A dropped socket is forwarded to the device's OnConnectionLost, so the base
                // device learns of it without polling.
                this.client.ConnectionLost += this.Client_ConnectionLost;
            }

            /// <summary>
            /// Each step depends on the previous one: validation and event registration send
            /// commands that need a connected, logged-in client. Any exception, such as an
            /// UnrecoverableDeviceException from validation, leaves base.Open uncalled.
            /// </summary>
            protected override void Open(bool reconnect)
            {
                if (!this.client.IsConnected)
                    this.client.Connect();

                // The check skips a second login when reopening a client that is still
                // authenticated; Authenticate itself throws if called twice.
                if (!this.client.IsAuthenticated)
                    this.client.Authenticate();

                ValidateDevice();
                RegisterReceiver();

                base.Open(reconnect);
            }

            /// <summary>
            /// The finally block makes sure the socket is closed and the base device is told even
            /// when the unregister request fails or times out.
            /// </summary>
            protected override void Close(bool reconnect)
            {
                try
                {
                    UnregisterReceiver();
                }
                finally
                {
                    this.client.Disconnect();

                    base.Close(reconnect);
                }
            }

            [Obsolete("Undocumented internal Pelnorex API")]
            public void RestartApplication()
            {
                // Waits only ReadTimeout for the device to acknowledge switching to the configured
                // application.
                this.client.Send(new SetActiveApplicationRequest(Application)).WaitForSuccess(client.ReadTimeout);
            }

            [Obsolete("Undocumented internal Pelnorex API")]
            public void RestartDevice()
            {
                // The reboot is sent without waiting for a reply, since the device drops the link,
                // and the loss is reported at once rather than waiting for the socket or heartbeat
                // to notice.
                this.client.Send(new RebootDeviceRequest());
                OnConnectionLost();
            }

            protected string ConvertCardNumber(string cardNumber)
            {
                // The leadingZeros flag set at construction decides whether padding zeros survive
                // in the decimal result.
                return BigEndianConverter.ToDecimalString(cardNumber, leadingZeros);
            }

            /// <summary>
            /// Overrides that add typed handlers with RegisterReceiver&lt;T&gt; must call this base
            /// method first, because it clears every handler already in listReceiver and logs a
            /// warning when it finds any.
            /// </summary>
            protected virtual void RegisterReceiver()
            {
                if (listReceiver.Count > 0)
                {
                    logger.WarnFormat("Found {0} old listeners! Unregistering before registering new listeners...", listReceiver.Count);
                    listReceiver.ForEach(handler => { client.EventReceived -= handler; });
                    listReceiver.Clear();
                }

                // A single wildcard subscription asks the device for all App.* notifications;
                // filtering by type happens locally in the typed handlers.
                this.client.Send(new RegisterEventRequest("App.*")).WaitForSuccess(client.ReadTimeout);
            }

            protected void RegisterReceiver<T>(Client.EventHandler<T> handler) where T : BaseMessage
            {
                // Matches the exact runtime type, so a subclass of T is not delivered to this
                // handler.
                Client.EventHandler eventHandler = message =>
                {
                    if (message.GetType() == typeof(T))
                    {
                        T notification = (T)message;

                        // The handler runs off the client's message thread, and its exceptions are
                        // only logged, so a failing handler neither blocks nor breaks message
                        // routing.
                        TaskUtils.ProcessAsync(() => { handler(notification); })
                          .HandleExceptions(ex => logger.Error("Error while processing notification!", ex));
                    }
                };

                client.EventReceived += eventHandler;
                listReceiver.Add(eventHandler);
            }

            /// <summary>
            /// The device-side unsubscribe is sent only while connected. The local wrappers are
            /// always detached and forgotten, so a later RegisterReceiver starts clean.
            /// </summary>
            protected void UnregisterReceiver()
            {
                try
                {
                    if (this.client.IsConnected)
                        this.client.Send(new UnregisterEventRequest("App.*")).WaitForSuccess(client.ReadTimeout);
                }
                finally
                {
                    listReceiver.ForEach(handler => { client.EventReceived -= handler; });
                    listReceiver.Clear();
                }
            }

            private void ValidateDevice()
            {
                // The device information request must succeed within ReadTimeout; a failure here,
                // or in the checks below, propagates out of Open.
                var deviceInformation = this.client.Send<DeviceInformationResponse>(new DeviceInformationRequest()).WaitForSuccess(client.ReadTimeout);

                ValidateDevice(deviceInformation);

                // Only building the display string is guarded. For example, a missing ActiveApp
                // object makes application null, and the resulting exception is logged as a
                // warning instead of failing the open.
                try
                {
                    var infos = new List<string>();

                    var application = deviceInformation.ActiveApplication;
                    infos.Add($"{application.DisplayName} {application.Version}");
                    infos.Add($"Firmware {deviceInformation.FirmwareVersion}");
                    infos.Add($"Hardware Rev. {deviceInformation.HardwareVersion}");

                    if (!string.IsNullOrWhiteSpace(deviceInformation.SerialNumber))
                        infos.Add($"Serial No. {deviceInformation.SerialNumber}");

                    // The model is followed by the parts joined with "; ", for example "ModelX
                    // (Access 2.1; Firmware 1.4.0; Hardware Rev. 3.0; Serial No. 42)". The serial
                    // part is dropped when blank.
                    UpdateDeviceInformation($"{deviceInformation.DeviceModel} ({string.Join("; ", infos)})");
                }
                catch (Exception ex)
                {
                    HandleException(Level.Warn, "Error determining device information!", ex);
                }
            }

            /// <summary>
            /// Overridable so derived devices can add checks. Every rejection is an
            /// UnrecoverableDeviceException.
            /// </summary>
            protected virtual void ValidateDevice(DeviceInformationResponse deviceInformation)
            {
                var application = deviceInformation.ActiveApplication;

                if (!string.Equals(application.Name, Application, StringComparison.OrdinalIgnoreCase))
                    throw new UnrecoverableDeviceException(string.Format("Invalid application! (expected={0}, actual={1})", Application,
                      application.Name));

                // Versions compare component by component, so with the first model prefix 1.3.9 is
                // rejected and 1.4.0 is accepted.
                if (deviceInformation.DeviceModel.StartsWith("GT7") && deviceInformation.FirmwareVersion < new Version("1.4.0"))
                    throw new UnrecoverableDeviceException("The G7 firmware was too old. Please verify that firmware version is >= 1.4.0 and try again.");

                // With the second model prefix, only the half-open range from 2.9.1 up to but
                // excluding 2.10.5 is rejected. For example, 2.9.0 and 2.10.5 pass, while 2.10.0
                // fails because 10 is compared numerically, above 9.
                if (deviceInformation.DeviceModel.StartsWith("GC7") && deviceInformation.FirmwareVersion >= new Version("2.9.1") && deviceInformation.FirmwareVersion < new Version("2.10.5"))
                    throw new UnrecoverableDeviceException("The currently installed firmware version is not supported. Please verify that firmware version is >= 2.10.5 and try again.");
            }

            protected void StartVerifyFingerprint(string displayText, string readerName)
            {
                // Waits for the device to acknowledge that verification started; the outcome is
                // expected later as a notification.
                this.client.Send(new VerifyFingerprintRequest()
                {
                    DisplayText = displayText,
                    ReaderName = readerName
                }).WaitForSuccess();
            }

            private void Client_ConnectionLost(object sender, EventArgs args)
            {
                OnConnectionLost();
            }

            public class Client : WebSocketClient
            {
                /// <summary>
                /// Sent as the User parameter of every login; only the password varies.
                /// </summary>
                private const string DEFAULT_USERNAME = "system";

                private readonly JsonSerializerSettings serializeSettings;
                private readonly JsonSerializerSettings deserializeSettings;

                private readonly Type baseType;
                private readonly System.Timers.Timer KeepAlive;

                /// <summary>
                /// Pending requests keyed by command Id. It is concurrent because responses are
                /// processed on pool threads while other threads send.
                /// </summary>
                private readonly IDictionary<ushort, ResultWaitHandle> requestHandler = new ConcurrentDictionary<ushort, ResultWaitHandle>();

                /// <summary>
                /// Raised for every notification message with the message already deserialized; the
                /// device's typed wrappers filter it further.
                /// </summary>
                internal event EventHandler EventReceived;
                public delegate void EventHandler(BaseMessage message);

                public delegate void EventHandler<in T>(T notification) where T : BaseMessage;

                public Client(Type baseType, string host, string password)
              : base(CreateUri("ws", host, "/api"))
                {
                    // OpenTimeout also bounds the login wait in Authenticate, while ReadTimeout
                    // bounds the ordinary request waits used throughout.
                    OpenTimeout = 5000;
                    ReadTimeout = 1000;
                    WriteTimeout = 1000;
                    Password = password;

                    KeepAlive = new System.Timers.Timer();
                    KeepAlive.Elapsed += KeepAlive_Elapsed;

                    this.baseType = baseType;

                    // Serialization omits null properties, so unset parameters are not sent at
                    // all.
                    serializeSettings = InitializeConverters(new JsonSerializerSettings
                    {
                        DateFormatString = "yyyy-MM-ddTHH:mm:ss",
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.None
                    });

                    // Deserialization ignores unknown JSON members, so extra fields from the
                    // device do not fail parsing, and it caps nesting depth at 20.
                    deserializeSettings = InitializeConverters(new JsonSerializerSettings
                    {
                        DateFormatString = "yyyy-MM-ddTHH:mm:ss",
                        MissingMemberHandling = MissingMemberHandling.Ignore,
                        MaxDepth = 20
                    });
                }

                protected override void OnMessageReceived(string message)
                {
                    base.OnMessageReceived(message);

                    // Processing is moved off this method so a handler that blocks, such as the
                    // login re-sent from CreateMessageFromJson, does not delay delivery of later
                    // messages.
                    TaskUtils.ProcessAsync(() => { ProcessMessage(message); });
                }

                private void ProcessMessage(string json)
                {
                    try
                    {
                        BaseMessage message = CreateMessageFromJson(json);
                        ResultWaitHandle waitHandle = null;

                        if (message != null)
                        {
                            // A login reply also updates IsAuthenticated, whether it answers
                            // Authenticate or the re-login triggered by a State message.
                            if (message is LoginResponse)
                            {
                                var loginResponse = message as LoginResponse;

                                // The wait handle is removed before being set, so a repeated reply
                                // with the same Id finds no waiter and is dropped.
                                requestHandler.Remove(loginResponse.Id, out waitHandle);
                                IsAuthenticated = loginResponse.Successful;
                                waitHandle?.Set(loginResponse);
                            }
                            else if (message.IsNotification)
                            {
                                EventReceived?.Invoke(message);
                            }
                            else
                            {
                                var response = message as BaseResponse;

                                requestHandler.Remove(response.Id, out waitHandle);
                                waitHandle?.Set(response);
                            }
                        }
                        else
                        {
                            logger.WarnFormat("Unknown message: {0}", json);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error processing message!", e);
                        // The raw text is passed on so a waiting sender can be failed by its TID.
                        OnMessageError(json, e);
                    }
                }

                /// <summary>
                /// Any newline sequences left in the serialized text are removed, so each command
                /// goes out as a single line.
                /// </summary>
                private string CreateJsonFromCommand(BaseCommand command) => JsonConvert.SerializeObject(command, serializeSettings).Replace(Environment.NewLine, "");

                private BaseMessage CreateMessageFromJson(string json)
                {
                    var jObject = JObject.Parse(json);

                    string command = (string)jObject["Cmd"];

                    // A message without a Cmd whose State equals 0xFE makes the client send a
                    // fresh LoginRequest and block up to ReadTimeout. The login reply becomes the
                    // returned message, which then flows through the LoginResponse branch.
                    if (string.IsNullOrWhiteSpace(command) && jObject.TryGetValue("State", out byte state) && state == 0xFE)
                        return Send(new LoginRequest(Password)).WaitForResult(ReadTimeout);

                    // Login and Heartbeat types are nested in the Client itself, so they are
                    // searched for there; every other command is searched for under the device
                    // type given to the constructor.
                    Type baseType = GetBaseTypeFromJson(jObject, command);

                    try
                    {
                        // The lookup is given a test on the JsonContract name equal to Cmd.
                        Type type = baseType.GetNestedOfTypeWithAttributeRecursive<BaseMessage, JsonContractAttribute>(a => a.Name == command, true);

                        return (BaseMessage)JsonConvert.DeserializeObject(json, type, deserializeSettings);
                    }
                    catch (TypeLoadException)
                    {
                        // Rethrown with the Cmd value and the searched type so the log shows which
                        // contract is missing.
                        throw new TypeLoadException($"Could not find nested type with [JsonContract(\"{command}\")] for type '{baseType.FullName}'");
                    }
                }

                private Type GetBaseTypeFromJson(JObject jsonObject, string command)
                {
                    if (command == "Login" || command == "Heartbeat")
                        return GetType();
                    else
                        return baseType;
                }

                private void OnMessageError(string json, Exception exception)
                {
                    try
                    {
                        // When the bad message still parses and carries a TID, the matching sender
                        // receives an ErrorResponse holding the exception instead of waiting for
                        // its timeout.
                        if (JObject.Parse(json).TryGetValue("TID", out ushort tid))
                        {
                            var error = new ErrorResponse(tid, exception);
                            ResultWaitHandle handle = null;

                            requestHandler.Remove(error.Id, out handle);
                            handle?.Set(error);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error processing json!", ex);
                    }
                    finally
                    {
                        // Reported in finally so the communication error is raised even when the
                        // JSON cannot be parsed at all.
                        OnCommunicationError(exception);
                    }
                }

                public JallaBex.Support.ResultWaitHandle<BaseResponse> Send(BaseCommand command) => Send<BaseResponse>(command);

                /// <summary>
                /// The caller chooses T as the expected response type and waits on the returned
                /// handle. The handle is already set when sending failed, so the caller is not left
                /// waiting.
                /// </summary>
                public ResultWaitHandle<T> Send<T>(BaseCommand command) where T : BaseResponse
                {
                    var handle = new ResultWaitHandle<T>();

                    Send(command, handle);
                    return handle;
                }

                private void Send(BaseCommand command, ResultWaitHandle waitHandle)
                {
                    if (command == null)
                        throw new ArgumentNullException(nameof(command));

                    // Sending while disconnected reports the loss first, so the device can start
                    // reconnecting, and then throws to the caller.
                    if (!IsConnected)
                    {
                        OnConnectionLost();
                        throw new InvalidOperationException("Not connected");
                    }

                    try
                    {
                        string json = CreateJsonFromCommand(command);

                        // The handle is registered before writing, so a reply that arrives
                        // immediately still finds its waiter.
                        requestHandler.Put(command.Id, waitHandle, oldValue => oldValue.Set());

                        base.Write(encoding.GetBytes(json));

                        // Setting Interval on a running System.Timers.Timer restarts its
                        // countdown, so any successful write postpones the next heartbeat.
                        if (KeepAlive.Enabled)
                            KeepAlive.Interval = KeepAlive.Interval;
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            logger.Error("Error sending command!", e);

                            // On failure the pending entry is dropped and the error reported. The
                            // finally block then sets the handle without a result so the caller
                            // wakes.
                            requestHandler.Remove(command.Id);
                            OnCommunicationError(e);
                        }
                        finally
                        {
                            waitHandle.Set();
                        }
                    }
                }

                public string Password { get; private set; }
                public bool IsAuthenticated { get; private set; }

                #region Keep-Alive
                /// <summary>
                /// Timer errors are routed to OnCommunicationError instead of escaping on the timer
                /// thread.
                /// </summary>
                private void KeepAlive_Elapsed(object sender, ElapsedEventArgs e)
                {
                    if (IsConnected)
                    {
                        try
                        {
                            SendKeepAlive();
                        }
                        catch (Exception ex)
                        {
                            OnCommunicationError(ex);
                        }
                    }
                    else
                    {
                        logger.Warn("Unable to send keep-alive. Not connected!");
                        OnConnectionLost();
                    }
                }

                /// <summary>
                /// The first heartbeat is sent synchronously and sets the interval before the timer
                /// starts. If it fails, the exception leaves Authenticate and the timer stays
                /// stopped.
                /// </summary>
                private void StartKeepAlive()
                {
                    SendKeepAlive();

                    KeepAlive.Start();
                }

                private void SendKeepAlive()
                {
                    try
                    {
                        logger.Debug("Sending keep-alive...");
                        TimeSpan requestedInterval = Send<HeartbeatResponse>(new HeartbeatRequest()).WaitForSuccess(ReadTimeout).RequestedInterval;
                        // Ten seconds of margin is taken off long intervals so the heartbeat
                        // arrives before the device's deadline. For example, HBI 30 gives a 20
                        // second timer, while HBI 8 is kept at 8 seconds.
                        if (requestedInterval > TimeSpan.FromSeconds(10)) requestedInterval = requestedInterval - TimeSpan.FromSeconds(10);
                        KeepAlive.Interval = requestedInterval.TotalMilliseconds;
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Error sending keep-alive!", ex);
                        throw;
                    }
                }

                private void StopKeepAlive()
                {
                    KeepAlive.Stop();
                }
                #endregion

                /// <summary>
                /// The login must succeed within OpenTimeout before the keep-alive begins; Open
                /// calls this only when IsAuthenticated is false.
                /// </summary>
                public void Authenticate()
                {
                    if (IsAuthenticated)
                        throw new InvalidOperationException("Already authenticated");

                    this.Send(new LoginRequest(Password)).WaitForSuccess(OpenTimeout);

                    StartKeepAlive();
                }

                public override void Disconnect()
                {
                    // The timer is stopped first so it cannot fire during teardown and report a
                    // spurious connection loss.
                    StopKeepAlive();
                    base.Disconnect();

                    // Reset so the next Open logs in again on the fresh connection.
                    IsAuthenticated = false;
                }

                [Obsolete("Undocumented internal Pelnorex API")]
                public bool Configure(ConfigurationGroup configurationGroup)
                {
                    var response = this.Send<WriteConfigurationGroupResponse>(new WriteConfigurationGroupRequest()
                    {
                        ConfigurationGroup = configurationGroup
                    }).WaitForResult();

                    // An unsuccessful reply throws, so a normal return always yields true.
                    if (!response.Successful)
                        throw new Exception("Error updating configuration!");

                    return response.Successful;
                }

                [Obsolete("Undocumented internal Pelnorex API")]
                public List<ConfigurationGroup> GetConfiguration()
                {
                    return this.Send<ReadConfigurationResponse>(new ReadConfigurationRequest()).WaitForSuccess().Configuration;
                }

                [Obsolete("Undocumented internal Pelnorex API")]
                public ConfigurationGroup GetConfiguration(string name)
                {
                    // Single throws when no group, or more than one group, has the given name.
                    return GetConfiguration().Single(group => group.Name == name);
                }

                private static Uri CreateUri(string scheme, string host, string path)
                {
                    var builder = new UriBuilder()
                    {
                        Scheme = scheme,
                        Host = host,
                        Path = path
                    };

                    return builder.Uri;
                }

                private JsonSerializerSettings InitializeConverters(JsonSerializerSettings settings)
                {
                    // Both serialize and deserialize settings get the same enum converter, so
                    // enums round-trip the same way in both directions.
                    settings.Converters.Add(new JsonEnumTypeConverter());
                    return settings;
                }

                [JsonContract("Login")]
                private class LoginRequest : BaseRequest
                {
                    private string password;

                    /// <summary>
                    /// Sets both parameters through the property setters, so the Base64 form is
                    /// computed at construction.
                    /// </summary>
                    public LoginRequest(string password)
                    {
                        Username = DEFAULT_USERNAME;
                        Password = password;
                    }

                    [JsonIgnore]
                    public string Username
                    {
                        get { return GetParameter<string>("User"); }
                        set { SetParameter("User", value); }
                    }

                    [JsonIgnore]
                    public string Password
                    {
                        get { return password; }
                        set
                        {
                            this.password = value;
                            // The raw password stays in the field, while the request carries the
                            // Base64 of its bytes in the client's encoding. For example, "abc"
                            // becomes "YWJj" under an ASCII or UTF-8 encoding.
                            SetParameter("Password", Convert.ToBase64String(encoding.GetBytes(value)));
                        }
                    }
                }

                [JsonContract("Login")]
                private class LoginResponse : BaseResponse
                {
                    [JsonIgnore]
                    public string AccessToken => GetParameter<string>("AccessToken");
                }

                [JsonContract("Heartbeat")]
                private class HeartbeatRequest : BaseRequest
                { }

                [JsonContract("Heartbeat")]
                private class HeartbeatResponse : BaseResponse
                { 
                    [JsonIgnore]
                    public DateTime DeviceDateTime => DateTime.ParseExact(GetParameter<string>("RT"), "yyyy-MM-ddTHH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

                    [JsonIgnore]
                    public TimeSpan RequestedInterval => TimeSpan.FromSeconds(GetParameter<double>("HBI"));
                }

                /// <summary>
                /// Runs one operation on a short-lived client of its own, separate from any
                /// device's persistent client.
                /// </summary>
                public class Compatibility
                {
                    private readonly string address;
                    private readonly string password;

                    public Compatibility(string address, string password)
                    {
                        this.address = address;
                        this.password = password;
                    }

                    public T Execute<T>(Func<G7.Client, T> function)
                    {
                        // Uses typeof(G7) as the lookup root, so replies resolve against the
                        // message types nested in G7.
                        var client = new G7.Client(typeof(G7), address, password);

                        try
                        {
                            client.Connect();
                            client.Authenticate();

                            return function(client);
                        }
                        finally
                        {
                            // Disconnects whether the function returns or throws, but only if the
                            // connection was actually made.
                            if (client.IsConnected)
                                client.Disconnect();
                        }
                    }
                }
            }

            [Obsolete("Undocumented internal Pelnorex API")]
            protected abstract class BaseConfigurationItem : BaseParameterType
            {
                /// <summary>
                /// Exposes the base parameter dictionary as a real JSON property named Parameters,
                /// so configuration items serialize with their parameters nested.
                /// </summary>
                [JsonProperty(PropertyName = "Parameters")]
                public override Dictionary<string, object> Parameters => base.Parameters;

                /// <summary>
                /// These items travel only as JSON; any byte conversion throws.
                /// </summary>
                protected override byte[] ToByteArray(object value) => throw new NotSupportedException();
            }

            [JsonContract("GetDeviceInfo")]
            public class DeviceInformationRequest : BaseRequest
            { }

            [JsonContract("GetDeviceInfo")]
            public class DeviceInformationResponse : BaseResponse
            {
                [JsonIgnore]
                public Application ActiveApplication => GetParameter<JObject>("ActiveApp")?.ToObject<Application>();

                [JsonIgnore]
                public string ArticleNumber => GetParameter<string>("ArticleNumber");

                [JsonIgnore]
                public string DeviceModel => GetParameter<string>("DeviceModel");

                [JsonIgnore]
                public Version FirmwareVersion => Version.Parse(GetParameter<string>("FirmwareVersion"));

                [JsonIgnore]
                public Version HardwareVersion => Version.Parse(GetParameter<string>("HardwareVersion"));

                [JsonIgnore]
                public string SerialNumber => GetParameter<string>("SerialNumber");
            }

            [Obsolete("Undocumented internal Pelnorex API")]
            [JsonContract("System.SetActiveApp")]
            public class SetActiveApplicationRequest : BaseRequest
            {
                public SetActiveApplicationRequest(string name)
                {
                    Name = name;
                }

                [JsonIgnore]
                public string Name { get => GetParameter<string>("Name"); set => SetParameter("Name", value); }
            }

            [Obsolete("Undocumented internal Pelnorex API")]
            [JsonContract("System.SetActiveApp")]
            public class SetActiveApplicationResponse : BaseResponse
            {
            }

            [Obsolete("Undocumented internal Pelnorex API")]
            [JsonContract("System.Reboot")]
            public class RebootDeviceRequest : BaseRequest
            {
            }

            [Obsolete("Undocumented internal Pelnorex API")]
            [JsonContract("System.Reboot")]
            public class RebootDeviceResponse : BaseResponse
            {
            }

            [JsonContract("RegisterEvent")]
            public class RegisterEventRequest : BaseRequest
            {
                public RegisterEventRequest(string eventName)
                {
                    EventName = eventName;
                }

                [JsonIgnore]
                public string EventName { get => GetParameter<string>("Event"); set => SetParameter("Event", value); }
            }

            [JsonContract("RegisterEvent")]
            public class RegisterEventResponse : BaseResponse
            { }

            [JsonContract("UnregisterEvent")]
            public class UnregisterEventRequest : BaseRequest
            {
                public UnregisterEventRequest(string eventName)
                {
                    EventName = eventName;
                }

                [JsonIgnore]
                public string EventName { get => GetParameter<string>("Event"); set => SetParameter("Event", value); }
            }

            [JsonContract("UnregisterEvent")]
            public class UnregisterEventResponse : BaseResponse
            { }

            [Obsolete("Undocumented internal Pelnorex API")]
            [JsonContract("Config.Read")]
            public class ReadConfigurationRequest : BaseRequest
            { }

            [Obsolete("Undocumented internal Pelnorex API")]
            [JsonContract("Config.Read")]
            public class ReadConfigurationResponse : BaseResponse
            {
                [JsonIgnore]
                public List<ConfigurationGroup> Configuration => GetParameter<JArray>("ParameterGroups")?.ToObject<List<ConfigurationGroup>>();
            }

            [JsonContract("App.StartFingerVerifyProcess")]
            public class VerifyFingerprintRequest : BaseRequest
            {
                [JsonIgnore]
                public string DisplayText { get => GetParameter<string>("DisplayText"); set => SetParameter("DisplayText", value); }

                [JsonIgnore]
                public string ReaderName { get => GetParameter<string>("Device"); set => SetParameter("Device", value); }
            }

            [JsonContract("App.StartFingerVerifyProcess")]
            public class VerifyFingerprintResponse : BaseResponse
            { }

            [Obsolete("Undocumented internal Pelnorex API")]
            [JsonContract("Config.WriteGroup")]
            public class WriteConfigurationGroupRequest : BaseRequest
            {
                /// <summary>
                /// The group is serialized whole as the Data property instead of through the
                /// parameter dictionary.
                /// </summary>
                [JsonProperty(PropertyName = "Data")]
                public ConfigurationGroup ConfigurationGroup { get; set; }
            }

            [Obsolete("Undocumented internal Pelnorex API")]
            [JsonContract("Config.WriteGroup")]
            public class WriteConfigurationGroupResponse : BaseResponse
            { }
        }
    }
}
