/*
 * Defines the JSON request and response contracts that register devices with the Direct.Connect
 * service, remove them again and keep the connection alive. Every request property is ignored by
 * the JSON serializer and is stored in, and read from, a named parameter through
 * GetParameter/SetParameter, so the parameter names in this file are the names that go over the
 * wire. The Quick variants inherit all of their parameters from their Add or Remove base and
 * differ from it only by contract name, except that QuickInitCardWriterDeviceRequest adds a
 * location and a port. Nullable parameters let a caller leave optional settings unset.
 */
using Newtonsoft.Json;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Events;
using System;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            public abstract partial class DC : Device
            {
                public partial class AddCardReaderDeviceRequest : BaseDeviceClientRequest
                {
                    /// <summary>
                    /// The flag is stored in the "autoScan" parameter and, unlike most of the
                    /// optional fields, is not nullable.
                    /// </summary>
                    [JsonIgnore]
                    public Boolean AutoScan
                    {
                        get
                        {
                            return GetParameter<Boolean>("autoScan");
                        }
                        set
                        {
                            SetParameter("autoScan", value);
                        }
                    }

                    /// <summary>
                    /// Held in the "masterKey" parameter; this corresponds to the site key that CR
                    /// applies as the MasterKey property after opening the device.
                    /// </summary>
                    [JsonIgnore]
                    public String MasterKey
                    {
                        get
                        {
                            return GetParameter<String>("masterKey");
                        }
                        set
                        {
                            SetParameter("masterKey", value);
                        }
                    }

                    /// <summary>
                    /// Held in the "lockerSegmentBlock" parameter as a nullable byte, so it can be
                    /// left unset.
                    /// </summary>
                    [JsonIgnore]
                    public Byte? LockerSegmentBlock
                    {
                        get
                        {
                            return GetParameter<Byte?>("lockerSegmentBlock");
                        }
                        set
                        {
                            SetParameter("lockerSegmentBlock", value);
                        }
                    }
                }

                [JsonContract("DC_AddCardReaderDeviceResponse")]
                public class AddCardReaderDeviceResponse : BaseResponse
                {
                }

                /// <summary>
                /// The contract name is given through the Name property here; the other contracts
                /// pass it positionally.
                /// </summary>
                [JsonContract(Name = "DC_AddNetWriterDeviceRequest")]
                public class AddNetWriterDeviceRequest : BaseDeviceClientRequest
                {
                    /// <summary>
                    /// The LORRIVEXDeviceType value is stored in the "deviceType" parameter.
                    /// </summary>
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

                    /// <summary>
                    /// Held in the "remoteLocation" parameter; the Funline and quick-init card
                    /// writer requests use the same parameter name.
                    /// </summary>
                    [JsonIgnore]
                    public String RemoteLocation
                    {
                        get
                        {
                            return GetParameter<String>("remoteLocation");
                        }
                        set
                        {
                            SetParameter("remoteLocation", value);
                        }
                    }

                    /// <summary>
                    /// Unlike the Funline and quick-init requests, where the port is nullable, this
                    /// port is a plain UInt32.
                    /// </summary>
                    [JsonIgnore]
                    public UInt32 TcpPort
                    {
                        get
                        {
                            return GetParameter<UInt32>("tcpPort");
                        }
                        set
                        {
                            SetParameter("tcpPort", value);
                        }
                    }

                    [JsonIgnore]
                    public String MasterKey
                    {
                        get
                        {
                            return GetParameter<String>("masterKey");
                        }
                        set
                        {
                            SetParameter("masterKey", value);
                        }
                    }

                    [JsonIgnore]
                    public Byte? LockerSegmentBlock
                    {
                        get
                        {
                            return GetParameter<Byte?>("lockerSegmentBlock");
                        }
                        set
                        {
                            SetParameter("lockerSegmentBlock", value);
                        }
                    }

                    /// <summary>
                    /// A nullable flag kept in the "sendNotificationsToAllAdapters" parameter; this
                    /// request is the only one in this file that carries it.
                    /// </summary>
                    [JsonIgnore]
                    public Boolean? SendNotificationsToAllAdapters
                    {
                        get
                        {
                            return GetParameter<Boolean?>("sendNotificationsToAllAdapters");
                        }
                        set
                        {
                            SetParameter("sendNotificationsToAllAdapters", value);
                        }
                    }
                }

                [JsonContract("DC_AddNetWriterDeviceResponse")]
                public class AddNetWriterDeviceResponse : BaseResponse
                {
                }

                /// <summary>
                /// Shares deviceType, remoteLocation and tcpPort with the net writer request, adds
                /// the address and isOnline parameters, and leaves out the master key and locker
                /// segment.
                /// </summary>
                [JsonContract("DC_AddFunlineDeviceRequest")]
                public class AddFunlineDeviceRequest : BaseDeviceClientRequest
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
                    public String RemoteLocation
                    {
                        get
                        {
                            return GetParameter<String>("remoteLocation");
                        }
                        set
                        {
                            SetParameter("remoteLocation", value);
                        }
                    }

                    /// <summary>
                    /// The port is nullable here, so it can be left unset.
                    /// </summary>
                    [JsonIgnore]
                    public UInt32? TcpPort
                    {
                        get
                        {
                            return GetParameter<UInt32?>("tcpPort");
                        }
                        set
                        {
                            SetParameter("tcpPort", value);
                        }
                    }

                    /// <summary>
                    /// Held in the "address" parameter as a nullable byte.
                    /// </summary>
                    [JsonIgnore]
                    public Byte? Address
                    {
                        get
                        {
                            return GetParameter<Byte?>("address");
                        }
                        set
                        {
                            SetParameter("address", value);
                        }
                    }

                    /// <summary>
                    /// Held in the "isOnline" parameter as a nullable flag.
                    /// </summary>
                    [JsonIgnore]
                    public Boolean? IsOnline
                    {
                        get
                        {
                            return GetParameter<Boolean?>("isOnline");
                        }
                        set
                        {
                            SetParameter("isOnline", value);
                        }
                    }
                }

                [JsonContract("DC_AddFunlineDeviceResponse")]
                public class AddFunlineDeviceResponse : BaseResponse
                {
                }

                /// <summary>
                /// Inherits AutoScan, MasterKey and LockerSegmentBlock from the card reader request
                /// and adds the location and port parameters; it is still its own contract on the
                /// wire.
                /// </summary>
                [JsonContract("DC_QuickInitCardWriterDeviceRequest")]
                public class QuickInitCardWriterDeviceRequest : AddCardReaderDeviceRequest
                {
                    [JsonIgnore]
                    public String RemoteLocation
                    {
                        get
                        {
                            return GetParameter<String>("remoteLocation");
                        }
                        set
                        {
                            SetParameter("remoteLocation", value);
                        }
                    }

                    /// <summary>
                    /// Nullable, like the Funline port, so the port can be left unset.
                    /// </summary>
                    [JsonIgnore]
                    public UInt32? TcpPort
                    {
                        get
                        {
                            return GetParameter<UInt32?>("tcpPort");
                        }
                        set
                        {
                            SetParameter("tcpPort", value);
                        }
                    }
                }

                /// <summary>
                /// Derives from the card reader response, so code that handles
                /// AddCardReaderDeviceResponse also accepts this reply.
                /// </summary>
                [JsonContract("DC_QuickInitCardWriterDeviceResponse")]
                public class QuickInitCardWriterDeviceResponse : AddCardReaderDeviceResponse
                {
                }

                /// <summary>
                /// Carries exactly the parameters of AddFunlineDeviceRequest; only the contract
                /// name differs.
                /// </summary>
                [JsonContract("DC_QuickInitFunlineDeviceRequest")]
                public class QuickInitFunlineDeviceRequest : AddFunlineDeviceRequest
                {
                }

                [JsonContract("DC_QuickInitFunlineDeviceResponse")]
                public class QuickInitFunlineDeviceResponse : AddFunlineDeviceResponse
                {
                }

                /// <summary>
                /// Declares no parameters of its own; the target device is given by the
                /// UniqueDeviceId from BaseDeviceClientRequest, which CR also sets on its requests.
                /// </summary>
                [JsonContract("DC_RemoveDeviceRequest")]
                public class RemoveDeviceRequest : BaseDeviceClientRequest
                {
                }

                [JsonContract("DC_RemoveDeviceResponse")]
                public class RemoveDeviceResponse : BaseResponse
                {
                }

                /// <summary>
                /// Has the same shape as RemoveDeviceRequest and differs from it only by contract
                /// name.
                /// </summary>
                [JsonContract("DC_QuickRemoveDeviceRequest")]
                public class QuickRemoveDeviceRequest : RemoveDeviceRequest
                {
                }

                [JsonContract("DC_QuickRemoveDeviceResponse")]
                public class QuickRemoveDeviceResponse : RemoveDeviceResponse
                {
                }

                /// <summary>
                /// Every other request in this file derives from BaseDeviceClientRequest or from
                /// one of its subclasses, whereas this one derives from BaseClientRequest.
                /// </summary>
                [JsonContract("DC_KeepAliveRequest")]
                public class KeepAliveRequest : BaseClientRequest
                {
                }

                [JsonContract("DC_KeepAliveResponse")]
                public class KeepAliveResponse : BaseResponse
                {
                }
            }
        }
    }
}
