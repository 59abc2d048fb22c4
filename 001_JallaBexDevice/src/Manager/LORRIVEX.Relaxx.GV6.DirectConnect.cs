/*
 * Holds the JSON message contracts and blocking calls of the Relaxx device's client, the GV6
 * vending device, and the shared DirectConnect adapter client with its Access device. Each helper
 * sends a request through the base JSON client and then waits, with a timeout, for the response,
 * so callers must be on a thread that may block. The shared DirectConnect client is a lazy
 * singleton that keeps a dictionary of devices keyed by UniqueDeviceId. Incoming JSON is routed to
 * a device type through that dictionary, so a device has to be added before messages for it
 * arrive. GV6 reads its model and firmware over plain HTTP and combines them with the adapter
 * version that Initialize fetches.
 */
using log4net;
using Newtonsoft.Json;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Support;
using System;
using System.Linq;
using System.Net;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public partial class Relaxx : global::JallaBex.Device.Manager.Device, ICheckinEventReceiverDevice, ICheckoutEventReceiverDevice, ILockerInfoDevice, ILockerCardDevice
        {
            public partial class Client : global::JallaBex.Device.IO.PelnorexJsonClient
            {
                /// <summary>
                /// The keep-alive pair carries no payload; CreateKeepAliveRequest at the end of
                /// this client returns a new request of this type.
                /// </summary>
                [JsonContract("KeepAliveRequest")]
                public class KeepAliveRequest : JallaBex.Device.IO.Pelnorex.Json.BaseClientRequest
                {
                }

                [JsonContract("KeepAliveResponse")]
                public class KeepAliveResponse : JallaBex.Device.IO.Pelnorex.Json.BaseResponse
                {
                }

                /// <summary>
                /// Sends the card number under the wire name CardUID together with a member number;
                /// the matching response returns a list of AuthorizationTag records.
                /// </summary>
                [JsonContract("GetAuthorizationsRequest")]
                public class GetAuthorizationsRequest : JallaBex.Device.IO.Pelnorex.Json.BaseClientRequest
                {
                    [JsonProperty(PropertyName = "CardUID")]
                    public string CardNumber { get; set; }
                    [JsonProperty(PropertyName = "MemberNumber")]
                    public string MemberNumber { get; set; }
                }

                [JsonContract("GetAuthorizationsResponse")]
                public class GetAuthorizationsResponse : JallaBex.Device.IO.Pelnorex.Json.BaseResponse
                {
                    public System.Collections.Generic.List<JallaBex.Device.IO.Pelnorex.Relaxx.AuthorizationTag> AuthorizationTags { get; set; }
                }

                /// <summary>
                /// GetAuthorizationGroups below always sets EvictDataCarriers to true and leaves
                /// OnlySystemGroups at false.
                /// </summary>
                [JsonContract("GetAuthorizationGroupsRequest")]
                public class GetAuthorizationGroupsRequest : JallaBex.Device.IO.Pelnorex.Json.BaseClientRequest
                {
                    public bool EvictDataCarriers { get; set; }
                    public bool OnlySystemGroups { get; set; }
                }

                [JsonContract("GetAuthorizationGroupsResponse")]
                public class GetAuthorizationGroupsResponse : JallaBex.Device.IO.Pelnorex.Json.BaseResponse
                {
                    public bool AllowToEnableDisableAuthorizationList { get; set; }
                    public System.Collections.Generic.List<JallaBex.Device.IO.Pelnorex.Relaxx.AuthorizationGroup> AuthorizationGroups { get; set; }
                    public DateTime DefaultValidUntil { get; set; }
                    public bool UseAuthorizationList { get; set; }
                }

                [JsonContract("SaveAuthorizationGroupsRequest")]
                public class SaveAuthorizationGroupsRequest : JallaBex.Device.IO.Pelnorex.Json.BaseClientRequest
                {
                    public System.Collections.Generic.List<JallaBex.Device.IO.Pelnorex.Relaxx.AuthorizationGroup> AuthorizationGroups { get; set; }
                    public bool UseAuthorizationList { get; set; }
                }

                [JsonContract("SaveAuthorizationGroupsResponse")]
                public class SaveAuthorizationGroupsResponse : JallaBex.Device.IO.Pelnorex.Json.BaseResponse
                {
                }

                /// <summary>
                /// Unlike the other card-bearing messages here, which use CardUID, this request
                /// puts the card number under the wire name DataCarrierUID.
                /// </summary>
                [JsonContract("GetLockersInUseRequest")]
                public class GetLockersInUseRequest : JallaBex.Device.IO.Pelnorex.Json.BaseClientRequest
                {
                    [JsonProperty(PropertyName = "DataCarrierUID")]
                    public string CardNumber { get; set; }
                }

                [JsonContract("GetLockersInUseResponse")]
                public class GetLockersInUseResponse : JallaBex.Device.IO.Pelnorex.Json.BaseResponse
                {
                    public System.Collections.Generic.List<JallaBex.Device.IO.Pelnorex.Relaxx.Locker> LockersInUse { get; set; }
                }

                /// <summary>
                /// Save below fills only AuthorizationTag, so TemporaryCards stays null in every
                /// request it sends.
                /// </summary>
                [JsonContract("SaveDataCarrierRequest")]
                public class SaveDataCarrierRequest : JallaBex.Device.IO.Pelnorex.Json.BaseClientRequest
                {
                    public JallaBex.Device.IO.Pelnorex.Relaxx.AuthorizationTag AuthorizationTag { get; set; }
                    public System.Collections.Generic.List<JallaBex.Device.IO.Pelnorex.Relaxx.AuthorizationTag> TemporaryCards { get; set; }
                }

                [JsonContract("SaveDataCarrierResponse")]
                public class SaveDataCarrierResponse : JallaBex.Device.IO.Pelnorex.Json.BaseResponse
                {
                }

                /// <summary>
                /// Deleting needs only the tag's record id, which Remove below copies from the tag.
                /// </summary>
                [JsonContract("DeleteDataCarrierRequest")]
                public class DeleteDataCarrierRequest : JallaBex.Device.IO.Pelnorex.Json.BaseClientRequest
                {
                    public Guid AuthorizationTagRecordId { get; set; }
                }

                [JsonContract("DeleteDataCarrierResponse")]
                public class DeleteDataCarrierResponse : JallaBex.Device.IO.Pelnorex.Json.BaseResponse
                {
                }

                // Events /////////////////////////////////////////////////////////////////////////

                [JsonContract("ControlChannelConnectionChangedNotification")]
                public class ControlChannelConnectionChangedNotification : JallaBex.Device.IO.Pelnorex.Json.BaseNotification
                {
                    [JsonProperty(PropertyName = "ControlChannelId")]
                    public Guid ChannelId { get; set; }
                    [JsonProperty(PropertyName = "CurrentState")]
                    public JallaBex.Device.IO.Pelnorex.Relaxx.ControlChannelState CurrentState { get; set; }
                    [JsonProperty(PropertyName = "PreviousState")]
                    public JallaBex.Device.IO.Pelnorex.Relaxx.ControlChannelState PreviousState { get; set; }
                }

                /// <summary>
                /// The wire contract name is LockerActionFailureNotification while the class is
                /// LockerActionFailedNotification, so renaming the class leaves the contract string
                /// unchanged.
                /// </summary>
                [JsonContract("LockerActionFailureNotification")]
                public class LockerActionFailedNotification : JallaBex.Device.IO.Pelnorex.Json.BaseNotification
                {
                    [JsonProperty(PropertyName = "Action")]
                    public JallaBex.Device.IO.Pelnorex.Relaxx.LockerAction Action { get; set; }
                    [JsonProperty(PropertyName = "CardUID")]
                    public string CardNumber { get; set; }
                    [JsonProperty(PropertyName = "Locker")]
                    public JallaBex.Device.IO.Pelnorex.Relaxx.Locker Locker { get; set; }
                    [JsonProperty(PropertyName = "EventDateTime")]
                    public DateTime Timestamp { get; set; }
                    [JsonProperty(PropertyName = "User")]
                    public string User { get; set; }
                }

                /// <summary>
                /// OptionalData on the wire arrives as AdditionalInformation and RequestType as
                /// Type, so searches by wire name won't find these properties.
                /// </summary>
                [JsonContract("LockerRequestRejectedNotification")]
                public class LockerRequestRejectedNotification : JallaBex.Device.IO.Pelnorex.Json.BaseNotification
                {
                    [JsonProperty(PropertyName = "OptionalData")]
                    public string AdditionalInformation { get; set; }
                    [JsonProperty(PropertyName = "CardUID")]
                    public string CardNumber { get; set; }
                    [JsonProperty(PropertyName = "Locker")]
                    public JallaBex.Device.IO.Pelnorex.Relaxx.Locker Locker { get; set; }
                    [JsonProperty(PropertyName = "EventDateTime")]
                    public DateTime Timestamp { get; set; }
                    [JsonProperty(PropertyName = "RequestType")]
                    public JallaBex.Device.IO.Pelnorex.Relaxx.LockerRequestType Type { get; set; }
                }

                /// <summary>
                /// As in the other notifications, EventDateTime is renamed to Timestamp; Event
                /// likewise becomes Type here.
                /// </summary>
                [JsonContract("LockerEventNotification")]
                public class LockerEventNotification : JallaBex.Device.IO.Pelnorex.Json.BaseNotification
                {
                    [JsonProperty(PropertyName = "CardUID")]
                    public string CardNumber { get; set; }
                    [JsonProperty(PropertyName = "Locker")]
                    public JallaBex.Device.IO.Pelnorex.Relaxx.Locker Locker { get; set; }
                    [JsonProperty(PropertyName = "LockerAreaId")]
                    public Guid LockerAreaId { get; set; }
                    [JsonProperty(PropertyName = "LockerAreaName")]
                    public string LockerAreaName { get; set; }
                    [JsonProperty(PropertyName = "LockerGroupId")]
                    public Guid LockerGroupId { get; set; }
                    [JsonProperty(PropertyName = "LockerGroupName")]
                    public string LockerGroupName { get; set; }
                    [JsonProperty(PropertyName = "PreviousState")]
                    public JallaBex.Device.IO.Pelnorex.Relaxx.LockerState PreviousState { get; set; }
                    [JsonProperty(PropertyName = "EventDateTime")]
                    public DateTime Timestamp { get; set; }
                    [JsonProperty(PropertyName = "Event")]
                    public JallaBex.Device.IO.Pelnorex.Relaxx.LockerEventType Type { get; set; }
                    [JsonProperty(PropertyName = "WithMasterCard")]
                    public bool WithMasterCard { get; set; }
                    [JsonProperty(PropertyName = "WithMaintenanceCard")]
                    public bool WithMaintenanceCard { get; set; }
                    [JsonProperty(PropertyName = "WithSystemCard")]
                    public bool WithSystemCard { get; set; }
                }

                /// <summary>
                /// This is the one call here that waits up to LONG_RUNNING_TIMEOUT instead of
                /// ReadTimeout. It returns the list as received, which is null if the response
                /// omits AuthorizationGroups, because Json.NET leaves missing properties unset.
                /// </summary>
                public System.Collections.Generic.List<JallaBex.Device.IO.Pelnorex.Relaxx.AuthorizationGroup> GetAuthorizationGroups()
                {
                    var response = Send<LORRIVEX.Relaxx.Client.GetAuthorizationGroupsResponse>(new LORRIVEX.Relaxx.Client.GetAuthorizationGroupsRequest
                    {
                        EvictDataCarriers = true
                    }).WaitForSuccess(LONG_RUNNING_TIMEOUT);
                    return response.AuthorizationGroups;
                }

                /// <summary>
                /// Returns the lockers in use for one card, waiting up to ReadTimeout; the card
                /// number travels as DataCarrierUID.
                /// </summary>
                public System.Collections.Generic.List<JallaBex.Device.IO.Pelnorex.Relaxx.Locker> GetLockersInUse(string cardNumber)
                {
                    var response = Send<LORRIVEX.Relaxx.Client.GetLockersInUseResponse>(new LORRIVEX.Relaxx.Client.GetLockersInUseRequest
                    {
                        CardNumber = cardNumber
                    }).WaitForSuccess(ReadTimeout);
                    return response.LockersInUse;
                }

                /// <summary>
                /// Only tag.RecordId is sent, so the tag must carry the record id the other side
                /// knows; a null tag throws NullReferenceException before anything is sent.
                /// </summary>
                public void Remove(JallaBex.Device.IO.Pelnorex.Relaxx.AuthorizationTag tag)
                {
                    Send<LORRIVEX.Relaxx.Client.DeleteDataCarrierResponse>(new LORRIVEX.Relaxx.Client.DeleteDataCarrierRequest
                    {
                        AuthorizationTagRecordId = tag.RecordId
                    }).WaitForSuccess(ReadTimeout);
                }

                public void Save(JallaBex.Device.IO.Pelnorex.Relaxx.AuthorizationTag tag)
                {
                    Send<LORRIVEX.Relaxx.Client.SaveDataCarrierResponse>(new LORRIVEX.Relaxx.Client.SaveDataCarrierRequest
                    {
                        AuthorizationTag = tag
                    }).WaitForSuccess(ReadTimeout);
                }

                /// <summary>
                /// Wraps a typed handler in an untyped MessageHandler that checks each received
                /// message and dispatches it. The wrapper is both subscribed to MessageReceived and
                /// stored in listReceiver.
                /// </summary>
                internal void RegisterReceiver<T>(MessageHandler<T> handler) where T : JallaBex.Device.IO.Pelnorex.Json.BaseMessage
                {
                    var messageHandler = new MessageHandler((message) =>
                    {
                        // The comparison is exact: a message whose type is a subclass of T is not
                        // passed on, and messages of other types are ignored without logging.
                        if (message.GetType() == typeof(T))
                        {
                            var m = (T)(object)message;
                            // The handler runs through TaskUtils.ProcessAsync instead of inline,
                            // and exceptions from it go to the callback below, which logs them.
                            global::JallaBex.Support.TaskExtensions.HandleExceptions(global::JallaBex.Support.TaskUtils.ProcessAsync(() =>
                            {
                                handler(m);
                            }), (ex) =>
                            {
                                logger.Error("Error while processing notification!", ex);
                            });
                        }
                    });

                    MessageReceived += messageHandler;
                    // A new wrapper is created on every call, so registering the same handler
                    // twice subscribes two wrappers and calls the handler twice per message.
                    listReceiver.Add(messageHandler);
                }

                /// <summary>
                /// Returns this client's own KeepAliveRequest contract, not the adapter's
                /// DC.KeepAliveRequest.
                /// </summary>
                protected override JallaBex.Device.IO.Pelnorex.Json.BaseCommand CreateKeepAliveRequest()
                {
                    return new LORRIVEX.Relaxx.Client.KeepAliveRequest();
                }
            }

            /// <summary>
            /// The data member names are lower camel case, so the JSON keys are recordId, firstName
            /// and so on, while the properties stay Pascal case.
            /// </summary>
            [global::System.Runtime.Serialization.DataContract()]
            class AuthorizationDto
            {
                [global::System.Runtime.Serialization.DataMember(Name = "recordId")]
                public global::System.Guid RecordId { get; set; }
                [global::System.Runtime.Serialization.DataMember(Name = "firstName")]
                public string FirstName { get; set; }
                [global::System.Runtime.Serialization.DataMember(Name = "lastName")]
                public string LastName { get; set; }
                [global::System.Runtime.Serialization.DataMember(Name = "cardNumber")]
                public string CardNumber { get; set; }
                [global::System.Runtime.Serialization.DataMember(Name = "customerNumber")]
                public string CustomerNumber { get; set; }
                [global::System.Runtime.Serialization.DataMember(Name = "comment")]
                public string Comment { get; set; }
            }

            /// <summary>
            /// Only Url differs from the base card identification event; it gives the REST path for
            /// this device's identification events.
            /// </summary>
            [global::System.Runtime.Serialization.DataContract()]
            class CardIdentificationRequestDto : global::JallaBex.Device.API.CardIdentificationEventDto
            {
                public override string Url => "/rest-api/device/lorrivex/relaxx/identification";
            }

            /// <summary>
            /// The reply lists AuthorizationDto entries under the key authorizations.
            /// </summary>
            [global::System.Runtime.Serialization.DataContract()]
            class CardIdentificationResponseDto
            {
                [global::System.Runtime.Serialization.DataMember(Name = "authorizations")]
                public global::System.Collections.Generic.List<LORRIVEX.Relaxx.AuthorizationDto> Authorizations { get; set; }
            }

            /// <summary>
            /// As with card identification, only the REST path is overridden, here for locker info
            /// events.
            /// </summary>
            [global::System.Runtime.Serialization.DataContract()]
            class ReadLockerInfoEventDto : global::JallaBex.Device.API.LockerInfoEventDto
            {
                public override string Url => "/rest-api/device/lorrivex/relaxx/lockerinfo";
            }

        }

        /// <summary>
        /// A vending device that reports its own model and firmware over HTTP and refuses every
        /// configuration call.
        /// </summary>
        public class GV6 : LORRIVEX.DirectConnect.Vending
        {
            /// <summary>
            /// Forwards every argument to Vending except for a fixed false passed between
            /// creditLimit and isRevalueAllowed, so that base setting can't be chosen for a GV6.
            /// </summary>
            public GV6(global::JallaBex.Device.API.IDeviceManagerService deviceManagerService,ISettingsService settingsService, global::JallaBex.Events.EventBroker eventBroker, long id, string name, System.Globalization.CultureInfo language, System.Globalization.RegionInfo region, int requestTimeout, string address, uint port, bool useCredits, decimal? creditLimit, bool isRevalueAllowed) : base(deviceManagerService, settingsService, eventBroker, id, name, language, region, requestTimeout, address, port, useCredits, creditLimit, false, isRevalueAllowed)
            {
            }

            /// <summary>
            /// All four configuration overrides throw NotSupportedException, so code that treats
            /// devices generically must expect this exception from a GV6.
            /// </summary>
            public override bool Configure(ConfigurationItem configuration)
            {
                throw new global::System.NotSupportedException("Configuration for GV6 not supported!");
            }

            public override bool Configure(ConfigurationItem configuration, int? configurationPort)
            {
                throw new global::System.NotSupportedException("Configuration for GV6 not supported!");
            }

            public override ConfigurationItem GetConfiguration()
            {
                throw new global::System.NotSupportedException("Configuration for GV6 not supported!");
            }

            public override ConfigurationItem GetConfiguration(string path)
            {
                throw new global::System.NotSupportedException("Configuration for GV6 not supported!");
            }

            /// <summary>
            /// Builds the device description from the adapter version and the device's own HTTP
            /// version report. OpenRequest must be an AddFunlineDeviceRequest, because the host
            /// comes from its RemoteLocation.
            /// </summary>
            protected override void InitializeDeviceInformation()
            {
                var request = OpenRequest as LORRIVEX.DirectConnect.DC.AddFunlineDeviceRequest;

                if (request == null)
                {
                    throw new InvalidOperationException("Invalid device request!");
                }

                var httpRequest = CreateRequest(CreateUri("http", request.RemoteLocation, "/cgi-bin/service.cgi", "action=version"));

                if (logger.IsVerboseEnabled())
                {
                    LogRequest(httpRequest);
                }

                // Disposing the response releases the connection. GetResponse itself throws
                // WebException for error status codes, so the check below sees only the other
                // non-200 responses.
                using (var httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                {
                    var content = httpResponse.GetContent();

                    if (logger.IsVerboseEnabled())
                    {
                        LogResponse(httpResponse, content);
                    }

                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Unknown error (code={0})", (int)httpResponse.StatusCode));
                    }

                    // The body must hold the model and a version separated by a space. For
                    // example, "ABC 1.2.3" gives model ABC and firmware 1.2.3. A body without a
                    // second token, or with a version that can't be parsed, throws here.
                    var splitted = content.Split(' ');
                    var model = splitted[0];
                    var firmwareVersion = new Version(splitted[1]);

                    // client.Version stays null until Initialize gets a successful adapter version
                    // reply, and string.Format then prints it as empty text.
                    UpdateDeviceInformation(string.Format("LORRIVEX {0} (LORRIVEX Direct.Connect {1}; Firmware {2})", model, client.Version, firmwareVersion));
                }
            }

            /// <summary>
            /// Both timeouts take the adapter client's ReadTimeout, which HttpWebRequest reads as
            /// milliseconds, so the HTTP call and the JSON requests share one limit.
            /// </summary>
            private HttpWebRequest CreateRequest(Uri uri)
            {
                var request = WebRequest.Create(uri) as HttpWebRequest;
                request.ReadWriteTimeout = client.ReadTimeout;
                request.Timeout = client.ReadTimeout;
                return request;
            }

            /// <summary>
            /// UriBuilder adds the question mark in front of the query, so the query is passed
            /// without it, as in "action=version".
            /// </summary>
            private static Uri CreateUri(string scheme, string host, string path, string query)
            {
                var builder = new UriBuilder()
                {
                    Scheme = scheme,
                    Host = host,
                    Path = path,
                    Query = query
                };
                return builder.Uri;
            }

            /// <summary>
            /// Only the method and the path with its query are logged; the host is left out.
            /// </summary>
            private void LogRequest(HttpWebRequest request)
            {
                var uri = request.RequestUri;
                logger.Verbose(">> " + request.Method + " " + uri.PathAndQuery);
            }

            /// <summary>
            /// The body line is skipped when content is null or empty, so the verbose log of a
            /// reply without a body has only the status line.
            /// </summary>
            private void LogResponse(HttpWebResponse response, string content)
            {
                logger.Verbose("<< " + ((int)response.StatusCode) + " " + response.StatusDescription);
                if (!string.IsNullOrEmpty(content))
                {
                    logger.Verbose(content);
                }
            }
        }

        public static partial class DirectConnect
        {
            /// <summary>
            /// The name of the service that the client's ServiceMonitor watches.
            /// </summary>
            public const string ServiceName = "LORRIVEXDirect.Connect";

            /// <summary>
            /// A lazy singleton connection to the adapter on the local host that every
            /// DirectConnect device shares. It keeps the id-to-device map used to route incoming
            /// messages, and it tracks whether Initialize has run since the last authentication or
            /// disconnect.
            /// </summary>
            public class Client : JallaBex.Device.IO.PelnorexJsonClient
            {
                private const string DEFAULT_HOST = "127.0.0.1";
                private const int DEFAULT_PORT = 8238;
                private const string DEFAULT_PASSWORD = "LORRIVEX";

                /// <summary>
                /// Set only in Instance, on first access, and never replaced, so every caller
                /// shares one connection and one device map.
                /// </summary>
                private static Client instance;

                private JallaBex.Service.ServiceMonitor serviceMonitor;

                public static Client Instance
                {
                    get
                    {
                        return instance ?? (instance = new Client(DEFAULT_PASSWORD));
                    }
                }

                /// <summary>
                /// Keyed by UniqueDeviceId. Add and Remove keep it in step with the adapter, and
                /// GetBaseTypeFromJson reads it for every message that carries an id.
                /// </summary>
                private readonly System.Collections.Generic.Dictionary<string, global::JallaBex.Device.Manager.LORRIVEX.DirectConnect.Device> devices = new System.Collections.Generic.Dictionary<string, global::JallaBex.Device.Manager.LORRIVEX.DirectConnect.Device>();

                private Client(string password) : base(DEFAULT_HOST, DEFAULT_PORT, password) { }

                public bool IsInitialized { get; private set; }

                public System.Version Version { get; private set; }

                /// <summary>
                /// IsInitialized is cleared before authenticating again, so Initialize has to run
                /// again after each authentication.
                /// </summary>
                public override void Authenticate()
                {
                    IsInitialized = false;
                    base.Authenticate();
                }

                /// <summary>
                /// Monitoring starts before the connection attempt, so it is running even if
                /// base.Connect throws.
                /// </summary>
                public override void Connect()
                {
                    StartMonitoring();

                    base.Connect();
                }

                /// <summary>
                /// Disconnecting does not stop the service monitor; only StopMonitoring does.
                /// </summary>
                public override void Disconnect()
                {
                    base.Disconnect();
                    IsInitialized = false;
                }

                /// <summary>
                /// Sets the client name, which must succeed, then asks for the adapter version.
                /// IsInitialized becomes true even when the version reply is unsuccessful, and in
                /// that case Version keeps its old value.
                /// </summary>
                public void Initialize()
                {
                    Send(new LORRIVEX.DirectConnect.DC.SetClientNameRequest
                    {
                        Name = global::JallaBex.ApplicationInfo.AssemblyName
                    }).WaitForSuccess(ReadTimeout);

                    var request = new LORRIVEX.DirectConnect.DC.GetAdapterVersionRequest();
                    var response = Send<LORRIVEX.DirectConnect.DC.GetAdapterVersionResponse>(request).WaitForResult(ReadTimeout);

                    if (response.Successful)
                    {
                        Version = response.Version;
                    }

                    IsInitialized = true;
                }

                public System.Collections.Generic.Dictionary<string, LORRIVEX.DirectConnect.Device> Devices
                {
                    get
                    {
                        return devices;
                    }
                }

                /// <summary>
                /// Replaces any registration with the same id and registers the device before
                /// sending its request, so replies that carry the id already resolve to the
                /// device's type. If the request fails, the registration is undone and the error is
                /// rethrown.
                /// </summary>
                public void Add(BaseDeviceClientRequest request, global::JallaBex.Device.Manager.LORRIVEX.DirectConnect.Device device)
                {
                    // Removing first also sends QuickRemoveDeviceRequest when connected, so the
                    // adapter drops the old instance before the new one is added.
                    if (devices.ContainsKey(request.UniqueDeviceId))
                    {
                        Remove(request.UniqueDeviceId);
                    }

                    devices.Add(request.UniqueDeviceId, device);

                    try
                    {
                        // This request is bounded by OpenTimeout rather than ReadTimeout.
                        Send(request).WaitForSuccess(OpenTimeout);
                    }
                    catch (Exception ex)
                    {
                        Remove(request.UniqueDeviceId);
                        throw ex;
                    }
                }

                /// <summary>
                /// The reply's Successful flag is not checked, and nothing is sent while
                /// disconnected, so the local entry is dropped in both cases. Removing an id that
                /// isn't in the dictionary leaves it unchanged.
                /// </summary>
                public void Remove(string uniqueDeviceId)
                {
                    if (IsConnected)
                    {
                        Send(new LORRIVEX.DirectConnect.DC.QuickRemoveDeviceRequest
                        {
                            UniqueDeviceId = uniqueDeviceId
                        }).WaitForResult(ReadTimeout);
                    }

                    devices.Remove(uniqueDeviceId);
                }

                /// <summary>
                /// Chooses the type used to deserialize a message. Messages without a
                /// UniqueDeviceId go either to the client itself or to a nested type of
                /// DirectConnect named by the first underscore-separated part of the caption.
                /// Messages with an id go to the runtime type of the registered device.
                /// </summary>
                protected override Type GetBaseTypeFromJson(Newtonsoft.Json.Linq.JObject jsonObject, string caption)
                {
                    var uniqueDeviceId = (string)jsonObject["UniqueDeviceId"];

                    global::JallaBex.Device.Manager.LORRIVEX.DirectConnect.Device device;

                    if (string.IsNullOrWhiteSpace(uniqueDeviceId))
                    {
                        var captions = caption.Split('_');

                        if (captions.Length == 1)
                        {
                            return typeof(LORRIVEX.DirectConnect.Client);
                        }
                        else
                        {
                            // For caption "X_Y" this loads the type whose reflection name ends in
                            // DirectConnect+X, where + marks a nested type. Because throwOnError
                            // is true, an unknown name throws instead of returning null.
                            return Type.GetType(typeof(LORRIVEX.DirectConnect).FullName + "+" + captions[0], true);
                        }
                    }
                    else if (!devices.TryGetValue(uniqueDeviceId, out device))
                    {
                        // An id that was never added, or has already been removed, makes
                        // deserialization fail with this exception.
                        throw new Exception(string.Format("Unable to find device (id={0})", uniqueDeviceId));
                    }

                    return device.GetType();
                }

                protected override JallaBex.Device.IO.Pelnorex.Json.BaseCommand CreateKeepAliveRequest()
                {
                    return new DC.KeepAliveRequest();
                }

                /// <summary>
                /// Creates and starts the monitor only when none exists, so repeated Connect calls
                /// reuse it; after StopMonitoring, the next Connect builds a new one.
                /// </summary>
                private void StartMonitoring()
                {
                    if (serviceMonitor == null)
                    {
                        serviceMonitor = new JallaBex.Service.ServiceMonitor(ServiceName)
                        {
                            Delay = TimeSpan.FromMinutes(1),
                            Timeout = TimeSpan.FromSeconds(30),
                        };
                        serviceMonitor.Start();
                    }
                }

                /// <summary>
                /// Disposes the monitor and clears the field so a later Connect can start a fresh
                /// one; a second call does nothing.
                /// </summary>
                public void StopMonitoring()
                {
                    if (serviceMonitor != null)
                    {
                        serviceMonitor.Dispose();
                        serviceMonitor = null;
                    }
                }
            }

            public partial class Access : global::JallaBex.Device.Manager.LORRIVEX.DirectConnect.FL, global::JallaBex.Device.Manager.IRelayDevice, global::JallaBex.Device.Manager.ILockerInfoDevice
            {
                private volatile string cardNumber;
                private volatile System.Collections.Generic.List<global::JallaBex.Device.IO.Pelnorex.DirectConnect.BaseLockerInfo> lockerSegments;
                /// <summary>
                /// Only the public constructor sets this; with the protected constructor it stays
                /// null, and ReadLockerInfo then passes null segments.
                /// </summary>
                private readonly global::JallaBex.Device.API.DeviceDataCarrierConfigurationDto transponderConfiguration;

                protected Access(global::JallaBex.Device.API.IDeviceManagerService deviceManagerService,ISettingsService settingsService, global::JallaBex.Events.EventBroker eventBroker,long id, string name, int requestTimeout) : base(deviceManagerService, settingsService,eventBroker, id, name, requestTimeout)
                {
                }

                /// <summary>
                /// Stores the open request with the device's UniqueDeviceId, its device type, the
                /// given address and the TCP port; the shared client uses that id as its routing
                /// key.
                /// </summary>
                public Access(global::JallaBex.Device.API.IDeviceManagerService deviceManagerService,ISettingsService settingsService, global::JallaBex.Events.EventBroker eventBroker, long id, string name, int requestTimeout, string address, uint port, global::JallaBex.Device.API.DeviceDataCarrierConfigurationDto transponderConfiguration) : this(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                    this.transponderConfiguration = transponderConfiguration;

                    this.OpenRequest = new LORRIVEX.DirectConnect.DC.AddFunlineDeviceRequest
                    {
                        UniqueDeviceId = this.UniqueDeviceId,
                        DeviceType = JallaBex.Device.IO.Pelnorex.DirectConnect.LORRIVEXDeviceType.LORRIVEXAccess,
                        RemoteLocation = address,
                        TcpPort = port
                    };
                }

                /// <summary>
                /// Builds a locker info event for the command, adds the configured segments, then
                /// posts the event and blocks until it completes. Errors returned by the send are
                /// logged one by one rather than thrown.
                /// </summary>
                public void ReadLockerInfo(LockerInfoCommand command)
                {
                    var dto = new global::JallaBex.Device.Manager.LORRIVEX.DirectConnect.Access.ReadLockerInfoEventDto()
                    {
                        CommandId = command.Id,
                        CardNumber = command.CardNumber,
                    };

                    // When there is no transponder configuration, null is passed on instead of an
                    // empty list. Only Pelnorex locker segments are used.
                    PrepareReadLockerInfoEventDto(dto, this.transponderConfiguration?.Segments.Where(config => config.Type == API.DeviceDataCarrierSegmentType.LockerSegmentPelnorex).ToList());

                    // Wait blocks the calling thread, and an exception thrown inside the task
                    // surfaces here wrapped in an AggregateException.
                    this.SendEventAsync(dto, (errors) =>
                    {
                        errors.ForEach(e => logger.Error(e.Message));
                    }).Wait();
                }

                public void WriteLockerInfo(LockerInfoCommand command)
                {
                    // LORRIVEX Access can only read locker info, so both write and reset throw.
                    throw new global::System.NotSupportedException("Not supported by the LORRIVEX Access");
                }

                public void ResetLockerInfo(LockerInfoCommand command)
                {
                    throw new global::System.NotSupportedException("Not supported by the LORRIVEX Access");
                }
            }
        }
    }
}
