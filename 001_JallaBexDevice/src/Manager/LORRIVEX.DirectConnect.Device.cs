/*
 * Devices that run over one shared DirectConnect client (taken from Client.Instance and locked by
 * every device here) are brought up and torn down here. Open prepares the client, registers the
 * device with it, starts it, attaches message receivers and then runs the base open. Close stops
 * the device, detaches those receivers, unregisters it and disconnects the client once no devices
 * remain. Each receiver wraps a typed handler and is kept in a per-device list so Close can remove
 * exactly what Open added. The DC subclass reads and writes device configuration through request
 * and response messages whose properties live in a named parameter bag.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Support;
using System;
using JallaBex.Device.API;
using JallaBex.Events;
using JallaBex.Rest;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            public abstract class Device : JallaBex.Device.Manager.Device
            {
                /// <summary>
                /// Shared with every other device here; both Open and Close lock on it, so
                /// connection setup and teardown never interleave across devices.
                /// </summary>
                protected readonly Client client;

                /// <summary>
                /// Holds the wrapper delegates built by RegisterReceiver&lt;T&gt;, because those
                /// wrappers, not the typed handlers, are what is attached to client.MessageReceived
                /// and must be passed back to detach them.
                /// </summary>
                private readonly List<MessageHandler> listReceiver = new List<MessageHandler>();

                public Device(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout)
                    : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                    client = Client.Instance;
                    // Every connection loss the client raises reaches this device's
                    // OnConnectionLost through Client_ConnectionLost.
                    client.ConnectionLost += Client_ConnectionLost;
                }

                /// <summary>
                /// AddDevice hands this value to client.Add, so it needs to be in place before Open
                /// runs.
                /// </summary>
                protected BaseDeviceClientRequest OpenRequest { get; set; }

                /// <summary>
                /// Defaults to Id in decimal text, for example Id 42 gives "42"; RemoveDevice and
                /// every DC request use it to name this device to the client.
                /// </summary>
                public virtual string UniqueDeviceId { get { return Id.ToString(); } }

                /// <summary>
                /// Connection, authentication and initialization of the shared client run under a
                /// lock, so devices opening in parallel bring it up only once. The device is added
                /// under the same lock, so a device closing meanwhile sees it and keeps the
                /// connection. It must be added before it is started and before receivers are
                /// registered.
                /// </summary>
                protected sealed override void Open(bool reconnect)
                {
                    lock (client)
                    {
                        if (!client.IsConnected)
                        {
                            client.Connect();
                        }

                        if (!client.IsAuthenticated)
                        {
                            client.Authenticate();
                        }

                        if (!client.IsInitialized)
                        {
                            client.Initialize();
                        }

                        AddDevice();
                    }

                    // Runs outside the lock, so a slow start of one device does not block others
                    // from opening or closing.
                    StartDevice();

                    RegisterReceiver();

                    // The base open comes last, after the device is started and listening.
                    base.Open(reconnect);
                }

                protected sealed override void Close(bool reconnect)
                {
                    // Stopping is skipped when the connection is already gone, since the stop
                    // request could not reach the client.
                    if (client.IsConnected)
                    {
                        StopDevice();
                    }

                    base.Close(reconnect);

                    // Detaching each stored wrapper stops this device from handling further client
                    // messages after it is closed.
                    listReceiver.ForEach((MessageHandler handler) =>
                    {
                        client.MessageReceived -= handler;
                    });

                    // Clearing lets a later Open register a fresh set without the old wrappers
                    // being detached a second time.
                    listReceiver.Clear();

                    // Removal comes before the locked check below so that client.Devices no longer
                    // counts this device.
                    RemoveDevice();

                    lock (client)
                    {
                        // Only the last device to close tears the connection down; a device that
                        // opens afterwards finds IsConnected false and reconnects in Open.
                        if (client.IsConnected && !client.Devices.Any())
                        {
                            // Monitoring is stopped before the connection is dropped.
                            client.StopMonitoring();
                            client.Disconnect();
                        }
                    }
                }

                protected abstract void StartDevice();

                protected abstract void RegisterReceiver();

                protected abstract void RegisterReceiver(string uniqueDeviceId);

                protected abstract void StopDevice();

                protected virtual void AddDevice()
                {
                    client.Add(OpenRequest, this);
                }

                protected virtual void RemoveDevice()
                {
                    client.Remove(UniqueDeviceId);
                }

                /// <summary>
                /// The wrapper passes on only messages whose runtime type is exactly T, so
                /// subclasses of T are not delivered; a null filter accepts every such message.
                /// </summary>
                protected void RegisterReceiver<T>(MessageHandler<T> handler, Func<T, bool> filter = null) where T : BaseMessage
                {
                    var receiver = new MessageHandler((message) =>
                    {
                        if (message.GetType() == typeof(T))
                        {
                            var filteredMessage = (T)message;

                            if (filter == null || filter(filteredMessage))
                            {
                                // The handler runs through TaskUtils.ProcessAsync instead of on
                                // the client's receive path, and any exception it throws is logged
                                // rather than reaching the client.
                                TaskUtils.ProcessAsync(() =>
                                {
                                    handler(filteredMessage);
                                }).HandleExceptions(ex => logger.Error("Error while processing notification!", ex));
                            }
                        }
                    });

                    client.MessageReceived += receiver;
                    // Recorded so Close can detach it.
                    listReceiver.Add(receiver);
                }

                private void Client_ConnectionLost(object sender, EventArgs args)
                {
                    OnConnectionLost();
                }
            }

            public abstract partial class DC : Device
            {
                public DC(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout) : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                }

                /// <summary>
                /// Same as passing a null port, which leaves configurationPortNumber unset in the
                /// request.
                /// </summary>
                public virtual bool Configure(ConfigurationItem configuration)
                {
                    return Configure(configuration, null);
                }

                /// <summary>
                /// Waits for a successful reply; a reply whose IsSuccessfull is false becomes a
                /// ConfigurationException carrying the server's validation errors.
                /// </summary>
                public virtual bool Configure(ConfigurationItem configuration, int? configurationPort)
                {
                    var response = client.Send<DC.SetDeviceConfigurationResponse>(new DC.SetDeviceConfigurationRequest
                    {
                        Configuration = configuration,
                        ConfigurationPort = configurationPort,
                        UniqueDeviceId = UniqueDeviceId
                    }).WaitForSuccess();

                    if (!response.IsSuccessfull)
                    {
                        throw new ConfigurationException("Error updating configuration", response.Errors);
                    }

                    // Only reached on success, so this returns true whenever it returns.
                    return response.IsSuccessfull;
                }

                /// <summary>
                /// Asks the client for this device's full configuration tree and waits for the
                /// result.
                /// </summary>
                public virtual ConfigurationItem GetConfiguration()
                {
                    var response = client.Send<DC.GetDeviceConfigurationResponse>(new DC.GetDeviceConfigurationRequest
                    {
                        UniqueDeviceId = UniqueDeviceId
                    }).WaitForResult();

                    return response.Configuration;
                }

                public virtual ConfigurationItem GetConfiguration(string path)
                {
                    // Fetches the whole tree on every call, then looks the path up inside it with
                    // FindRecursive.
                    return GetConfiguration().FindRecursive(path);
                }

                #region DirectConnect

                /// <summary>
                /// Each message below is named on the wire by its JsonContract name; its typed
                /// properties are JsonIgnore and read or write entries in the base parameter bag
                /// instead.
                /// </summary>
                [JsonContract("DC_GetAdapterVersionRequest")]
                public class GetAdapterVersionRequest : BaseClientRequest
                {
                }

                [JsonContract("DC_GetAdapterVersionResponse")]
                public class GetAdapterVersionResponse : BaseResponse
                {
                    [JsonIgnore]
                    public Version Version
                    {
                        get
                        {
                            // Parses the "Result" text each time it is read, so a missing or
                            // malformed version string makes this getter throw.
                            return new Version(GetParameter<string>("Result"));
                        }
                    }
                }

                [JsonContract("DC_GetClientNameRequest")]
                public class GetClientNameRequest : BaseClientRequest
                {
                }


                [JsonContract("DC_GetClientNameResponse")]
                public class GetClientNameResponse : BaseResponse
                {
                    [JsonIgnore]
                    public string Name
                    {
                        get
                        {
                            return GetParameter<string>("Result");
                        }
                    }
                }


                [JsonContract("DC_SetClientNameRequest")]
                public class SetClientNameRequest : BaseClientRequest
                {
                    [JsonIgnore]
                    public string Name
                    {
                        get
                        {
                            return GetParameter<string>("name");
                        }
                        set
                        {
                            SetParameter("name", value);
                        }
                    }
                }

                [JsonContract("DC_SetClientNameResponse")]
                public class SetClientNameResponse : BaseResponse
                {
                }

                [JsonContract("DC_GetDeviceConfigurationRequest")]
                public class GetDeviceConfigurationRequest : BaseDeviceClientRequest
                {
                }

                [JsonContract("DC_GetDeviceConfigurationResponse")]
                public class GetDeviceConfigurationResponse : BaseResponse
                {
                    [JsonIgnore]
                    public ConfigurationItem Configuration
                    {
                        get
                        {
                            // The raw parameter is cast to JObject and deserialized again on every
                            // read.
                            return ((Newtonsoft.Json.Linq.JObject)GetParameter("Configuration")).ToObject<ConfigurationItem>();
                        }
                    }
                }

                [JsonContract("DC_SetDeviceConfigurationRequest")]
                public class SetDeviceConfigurationRequest : BaseDeviceClientRequest
                {
                    [JsonIgnore]
                    public ConfigurationItem Configuration
                    {
                        get
                        {
                            return GetParameter<ConfigurationItem>("configuration");
                        }
                        set
                        {
                            SetParameter("configuration", value);
                        }
                    }

                    [JsonIgnore]
                    public int? ConfigurationPort
                    {
                        get
                        {
                            // Null when no port was given.
                            return GetParameter<int?>("configurationPortNumber");
                        }
                        set
                        {
                            SetParameter("configurationPortNumber", value);
                        }
                    }
                }

                [JsonContract("DC_SetDeviceConfigurationResponse")]
                public class SetDeviceConfigurationResponse : BaseResponse
                {
                    [JsonIgnore]
                    public List<ValidationError> Errors
                    {
                        get
                        {
                            // The raw "Errors" array is turned into a fresh list on every read.
                            return ((Newtonsoft.Json.Linq.JArray)GetParameter("Errors")).ToObject<List<ValidationError>>();
                        }
                    }

                    [JsonIgnore]
                    public bool IsSuccessfull
                    {
                        get
                        {
                            return GetParameter<bool>("IsSuccessfull");
                        }
                    }
                }

                [JsonContract(Name = "DC_AddCardReaderDeviceRequest")]
                public partial class AddCardReaderDeviceRequest : BaseDeviceClientRequest
                {
                    [JsonIgnore]
                    public LORRIVEXDeviceType DeviceType
                    {
                        get
                        {
                            return GetParameter<LORRIVEXDeviceType>("deviceType");
                        }

                        set
                        {
                            SetParameter("deviceType", value);
                        }
                    }

                    [JsonIgnore]
                    public byte? ComPort
                    {
                        get
                        {
                            return GetParameter<byte?>("comPort");
                        }
                        set
                        {
                            SetParameter("comPort", value);
                        }
                    }

                    [JsonIgnore]
                    public string SerialNumber
                    {
                        get
                        {
                            return GetParameter<string>("serialNumber");
                        }

                        set
                        {
                            SetParameter("serialNumber", value);
                        }
                    }
                }
                #endregion
            }
        }
    }
}
