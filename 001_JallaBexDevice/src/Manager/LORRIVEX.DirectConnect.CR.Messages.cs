/*
 * Defines the JSON messages exchanged with a card reader through the direct-connect client:
 * requests that set the reader's outputs or a named property, notifications for detected or lost
 * cards and connection changes, locker-info writes for each card technology, and a
 * device-information query. Each class carries a JsonContract name that identifies the message.
 * Its typed properties are kept out of JSON serialization and instead read or write entries of the
 * inherited parameter store, keyed by the string literal in each accessor. Some entries are
 * converted on read, such as hex text to bytes or version text to Version objects.
 */
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Support;
using System;

namespace JallaBex.Device.Manager {
    public static partial class LORRIVEX {
        public static partial class DirectConnect {
            public abstract partial class CR : DC {

                #region Requests
                #region Device

                /// <summary>
                /// Drives three outputs, the beeper, the green LED and the red LED, each through an
                /// on flag and a duration. Every duration is a Byte, so it ranges from 0 to 255.
                /// The keys are camelCase and must stay as written, because each getter reads back
                /// the entry its setter wrote.
                /// </summary>
                [JsonContract("CR_SetOutputsRequest")]
                public class SetOutputsRequest : BaseDeviceClientRequest {
                    [Newtonsoft.Json.JsonIgnore]
                    public Boolean BeeperActive {
                        get { return GetParameter<Boolean>("beeperActive"); }
                        set { SetParameter("beeperActive", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Byte BeeperDuration {
                        get { return GetParameter<Byte>("beeperActiveDuration"); }
                        set { SetParameter("beeperActiveDuration", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Boolean GreenLEDActive {
                        get { return GetParameter<Boolean>("greenLEDActive"); }
                        set { SetParameter("greenLEDActive", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Byte GreenLEDDuration {
                        get { return GetParameter<Byte>("greenLEDActiveDuration"); }
                        set { SetParameter("greenLEDActiveDuration", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Boolean RedLEDActive {
                        get { return GetParameter<Boolean>("redLEDActive"); }
                        set { SetParameter("redLEDActive", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Byte RedLEDDuration {
                        get { return GetParameter<Byte>("redLEDActiveDuration"); }
                        set { SetParameter("redLEDActiveDuration", value); }
                    }

                }
                /// <summary>
                /// Adds no properties; whatever the reader returns is read through the members
                /// inherited from BaseResponse.
                /// </summary>
                [JsonContract("CR_SetOutputsResponse")]
                public class SetOutputsResponse : BaseResponse {

                }
                #endregion
                
                #region CardReaderProperty

                /// <summary>
                /// Sets one reader property by name; the value is untyped, so one message type
                /// serves properties of any type.
                /// </summary>
                [JsonContract("CR_SetCardReaderPropertyRequest")]
                public class SetCardReaderPropertyRequest : BaseDeviceClientRequest {

                    [Newtonsoft.Json.JsonIgnore]
                    public String PropertyName {
                        get { return GetParameter<String>("propertyName"); }
                        set { SetParameter("propertyName", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Object Value {
                        // Uses the non-generic GetParameter, so the stored object comes back
                        // without conversion and callers must cast it themselves.
                        get { return GetParameter("value"); }
                        set { SetParameter("value", value); }
                    }

                }
                [JsonContract("CR_SetCardReaderPropertyResponse")]
                public class SetCardReaderPropertyResponse : BaseResponse {

                }
                #endregion
                #endregion

                #region Requests
                #region Server
                /// <summary>
                /// Its keys are PascalCase, unlike the camelCase keys of the requests above, and
                /// must stay exactly as written.
                /// </summary>
                [JsonContract("CR_CardDetectedNotification")]
                public class CardDetectedNotification : BaseDeviceNotification {
                    [Newtonsoft.Json.JsonIgnore]
                    public String CardUniqueNumber {
                        get { return GetParameter<String>("CardUniqueNumber"); }
                        set { SetParameter("CardUniqueNumber", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public String CardMemberNumber {
                        get { return GetParameter<String>("CardMemberNumber"); }
                        set { SetParameter("CardMemberNumber", value); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Byte[] LockerSegment {
                        // Read-only: the entry is held as hex text, which HexConverter turns into
                        // bytes with "0x" passed as the prefix. When the entry is null the getter
                        // returns null instead of calling the converter.
                        get { String value = GetParameter<String>("LockerSegment"); return value != null ? HexConverter.ToByteArray(value, "0x") : null; }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public String UserSegment {
                        get { return GetParameter<String>("UserSegment"); }
                        set { SetParameter("UserSegment", value); }
                    }
                }
                #endregion
                
                #region Reader
                /// <summary>
                /// The three locker-info write requests differ only in the locker-info type given
                /// to BaseWriteLockerInfoRequest and in their contract names. All three responses
                /// share BaseWriteLockerInfoResponse and add nothing.
                /// </summary>
                [JsonContract("CR_WriteLockerInfoISORequest")]
                public class WriteLockerInfoISORequest : BaseWriteLockerInfoRequest<ISOLockerInfo> { }

                [JsonContract("CR_WriteLockerInfoISOResponse")]
                public class WriteLockerInfoISOResponse : BaseWriteLockerInfoResponse { }

                [JsonContract("CR_WriteLockerInfoLegicRequest")]
                public class WriteLockerInfoLegicRequest : BaseWriteLockerInfoRequest<LegicLockerInfo> { }

                [JsonContract("CR_WriteLockerInfoLegicResponse")]
                public class WriteLockerInfoLegicResponse : BaseWriteLockerInfoResponse { }
                [JsonContract("CR_WriteLockerInfoMifareRequest")]
                public class WriteLockerInfoMifareRequest : BaseWriteLockerInfoRequest<MifareLockerInfo> { }

                [JsonContract("CR_WriteLockerInfoMifareResponse")]
                public class WriteLockerInfoMifareResponse : BaseWriteLockerInfoResponse { }



                #endregion
                #region Device

                /// <summary>
                /// Carries no parameters of its own; the response type below reads Name,
                /// SoftwareVersion, HardwareVersion and SerialNumber.
                /// </summary>
                [JsonContract("CR_GetDeviceInfoRequest")]
                public class GetDeviceInformationRequest : BaseDeviceClientRequest { }
                [JsonContract("CR_GetDeviceInfoResponse")]
                public class GetDeviceInformationResponse : BaseResponse {
                    [Newtonsoft.Json.JsonIgnore]
                    public String DeviceModel {
                        // Reads the Name entry as is; DeviceModel and SerialNumber do no parsing,
                        // so unlike the version properties they cannot throw a format error.
                        get { return GetParameter<string>("Name"); }

                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Version FirmwareVersion {
                        // Version.Parse needs two to four dot-separated numbers, such as "1.4" or
                        // "1.4.2". A missing entry, or text like "1" or "v1.4", throws on every
                        // read of this property, and HardwareVersion behaves the same.
                        get { return Version.Parse(GetParameter<string>("SoftwareVersion")); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public Version HardwareVersion {
                        get { return Version.Parse(GetParameter<string>("HardwareVersion")); }
                    }

                    [Newtonsoft.Json.JsonIgnore]
                    public String SerialNumber {
                        get { return GetParameter<string>("SerialNumber"); }
                    }
                }

                /// <summary>
                /// Has no payload; receivers react to the message type alone.
                /// </summary>
                [JsonContract("CR_CardLostNotification")]
                public class CardLostNotification : BaseDeviceNotification { }
                #endregion
                #region Connection

                /// <summary>
                /// These carry no payload and are distinct types from the FL-prefixed connection
                /// notifications that share their class names; only the contract names tell them
                /// apart on the wire.
                /// </summary>
                [JsonContract("CR_ConnectionLostNotification")]
                public class ConnectionLostNotification : BaseDeviceNotification { }

                [JsonContract("CR_ConnectionRecoveredNotification")]
                public class ConnectionRecoveredNotification : BaseDeviceNotification { }
                #endregion
                #endregion
            }

        }
    }
}
