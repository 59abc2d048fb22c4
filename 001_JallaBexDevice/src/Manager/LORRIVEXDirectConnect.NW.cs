/*
 * Defines the abstract base for NetWriter devices reached through the Direct.Connect client,
 * together with the JSON message types it exchanges. Every operation builds a request stamped with
 * this device's UniqueDeviceId and sends it through the client. The read and write helpers then
 * wait on the response, while the beep and LED signal helpers send without waiting. StartDevice
 * and StopDevice open and close the device on the client side. RegisterReceiver subscribes only to
 * this device's connection-lost and connection-recovered notifications and maps them to Offline
 * and Online status. Response values live in named parameters and are read back through typed
 * properties marked JsonIgnore.
 */
using System;
using System.Collections.Generic;

using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Events;
using JallaBex.Support;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaBex.Device.Manager
{
    partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            /// <summary>
            /// Subclasses inherit the sealed start, stop and registration steps. They can add
            /// subscriptions by overriding RegisterReceiver(string) and can reuse the protected
            /// request helpers.
            /// </summary>
            public abstract class NW : DC
            {
                #region External classes

                /// <summary>
                /// Explicit values keep each number fixed even if members are reordered or new ones
                /// are added.
                /// </summary>
                public enum LockerSegment
                {
                    Locker1 = 0,
                    Locker2 = 1,
                    ThirdPartyConfiguration = 2
                }

                /// <summary>
                /// Explicit values, so these numbers stay fixed even if members are reordered.
                /// </summary>
                public enum RFIDStandard
                {
                    Legic = 0,
                    ISO15693 = 1,
                    ISO14443A = 2,
                    ISO14443B = 3,
                    InsideSecure = 4,
                    SonyFelicaSubset = 5,
                    Unknown = 254,
                    StdAll = 255
                }

                #endregion

                #region Constructor

                public NW(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout)
                    : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                }

                #endregion

                #region Protected methods

                protected sealed override void StartDevice()
                {
                    // This wait passes no explicit timeout, unlike the read helpers below, which
                    // pass client.ReadTimeout.
                    client.Send(new OpenDeviceRequest() { UniqueDeviceId = this.UniqueDeviceId }).WaitForSuccess();
                }

                /// <summary>
                /// Builds one summary line, e.g. "Model (LORRIVEX Direct.Connect 1.2; Firmware 3.4;
                /// Bootloader 1.0; Hardware Rev. 2.0; Serial No. 123)". The serial part is left out
                /// when it is blank.
                /// </summary>
                protected override void InitializeDeviceInformation()
                {
                    List<string> informations = new List<string>();

                    informations.Add(string.Format("LORRIVEX Direct.Connect {0}", client.Version));

                    GetDeviceInformationResponse response = GetDeviceInformation();

                    // Each version property calls Version.Parse on every access, so a missing or
                    // malformed version string throws here, before UpdateDeviceInformation runs.
                    informations.Add(string.Format("Firmware {0}", response.FirmwareVersion));
                    informations.Add(string.Format("Bootloader {0}", response.BootloaderVersion));
                    informations.Add(string.Format("Hardware Rev. {0}", response.HardwareVersion));
                    if (!string.IsNullOrWhiteSpace(response.SerialNumber))
                        informations.Add("Serial No. " + response.SerialNumber);

                    UpdateDeviceInformation(response.DeviceModel + " (" + string.Join("; ", informations) + ")");
                }

                protected sealed override void RegisterReceiver()
                {
                    // Goes through the overridable overload with this device's own id, so an
                    // override of that overload applies to this registration as well.
                    this.RegisterReceiver(this.UniqueDeviceId);
                }

                protected override void RegisterReceiver(string uniqueDeviceId)
                {
                    // The filter compares each notification with the id captured at registration,
                    // so notifications for other devices arriving through the same client are
                    // ignored.
                    this.RegisterReceiver<ConnectionLostNotification>(this.NW_ConnectionLost, e => e.UniqueDeviceId == uniqueDeviceId);
                    this.RegisterReceiver<ConnectionRecoveredNotification>(this.NW_ConnectionRecovered, e => e.UniqueDeviceId == uniqueDeviceId);
                }

                protected sealed override void StopDevice()
                {
                    // Uses WaitForResult where StartDevice uses WaitForSuccess.
                    // CloseDeviceResponse also adds no Successful override, so the close reply
                    // falls under the base response's rules.
                    client.Send(new CloseDeviceRequest() { UniqueDeviceId = this.UniqueDeviceId }).WaitForResult();
                }

                private void NW_ConnectionLost(ConnectionLostNotification e)
                {
                    logger.Debug("Device disconnected!");
                    // Each handler just sets the status, so a repeated lost or recovered
                    // notification leaves the status unchanged.
                    UpdateStatus(ConnectionStatus.Offline);
                }

                private void NW_ConnectionRecovered(ConnectionRecoveredNotification e)
                {
                    logger.Debug("Device connected!");
                    UpdateStatus(ConnectionStatus.Online);
                }

                /// <summary>
                /// Returns UTC plus the zone's standard offset, which is local time without
                /// daylight saving. In a UTC+1 zone during summer time, local 14:00 is 12:00 UTC,
                /// so this returns 13:00. The result keeps DateTimeKind.Utc even though it holds a
                /// local wall-clock value.
                /// </summary>
                protected override DateTime Now { get { return DateTime.Now.ToUniversalTime() + TimeZoneInfo.Local.BaseUtcOffset; } }

                /// <summary>
                /// Shifted the same way as Now. In that summer-time example, a local 00:00 becomes
                /// 22:00 UTC and then 23:00 of the previous day.
                /// </summary>
                protected override DateTime StartOfDay { get { return DateTime.Now.StartOfDay().ToUniversalTime() + TimeZoneInfo.Local.BaseUtcOffset; } }

                /// <summary>
                /// Same conversion applied to EndOfDay(). During daylight saving the result is one
                /// hour earlier than the local wall-clock value; outside it, the two match.
                /// </summary>
                protected override DateTime EndOfDay { get { return DateTime.Now.EndOfDay().ToUniversalTime() + TimeZoneInfo.Local.BaseUtcOffset; } }

                /// <summary>
                /// The segments come from a ReadLockerInfoResponse whose entire Parameters object
                /// is turned into the list by JsonNetWriterLockerInfoConverter. The wait is bounded
                /// by client.ReadTimeout.
                /// </summary>
                protected List<NetWriterLockerInfo> GetLockerSegments()
                {
                    return client.Send<ReadLockerInfoResponse>(new ReadLockerInfoRequest() { UniqueDeviceId = this.UniqueDeviceId }).WaitForSuccess(client.ReadTimeout).LockerSegments;
                }

                protected string GetCardUniqueNumber()
                {
                    // The card number is the reply's Result parameter, returned as a string.
                    return client.Send<GetCardUniqueNumberResponse>(new GetCardUniqueNumberRequest() { UniqueDeviceId = this.UniqueDeviceId }).WaitForSuccess(client.ReadTimeout).CardUniqueNumber;
                }

                protected GetDeviceInformationResponse GetDeviceInformation()
                {
                    // Returns the whole response. Its version properties are parsed only when the
                    // caller reads them.
                    return client.Send<GetDeviceInformationResponse>(new GetDeviceInformationRequest() { UniqueDeviceId = this.UniqueDeviceId }).WaitForSuccess(client.ReadTimeout);
                }

                /// <summary>
                /// The signal helpers fill in this device's id plus the colour and/or duration,
                /// then drop whatever Send returns. No response is waited on or checked for beep
                /// and LED commands.
                /// </summary>
                protected void SendSignal<T>() where T : BaseSignalRequest, new()
                {
                    client.Send(new T() { UniqueDeviceId = this.UniqueDeviceId });
                }

                protected void SendSignal<T>(Color color) where T : BaseSignalWithColorRequest, new()
                {
                    client.Send(new T() { UniqueDeviceId = this.UniqueDeviceId, Color = color });
                }

                protected void SendSignal<T>(uint duration) where T : BaseSignalWithDurationRequest, new()
                {
                    client.Send(new T() { UniqueDeviceId = this.UniqueDeviceId, Duration = duration });
                }

                protected void SendSignal<T>(Color color, uint duration) where T : BaseSignalWithColorAndDurationRequest, new()
                {
                    client.Send(new T() { UniqueDeviceId = this.UniqueDeviceId, Duration = duration, Color = color });
                }

                protected WriteLockerInfoResponse WriteLockerInfo(List<NetWriterLockerInfo> lockerSegments)
                {
                    // Like StartDevice, this waits without an explicit timeout. The list travels
                    // as the request's LockerSegments parameter.
                    return client.Send<WriteLockerInfoResponse>(new WriteLockerInfoRequest() { UniqueDeviceId = this.UniqueDeviceId, LockerSegments = lockerSegments }).WaitForSuccess();
                }

                #endregion

                #region Command & Notification classes for Pelnorex DirectConnect NetWriter devices

                /// <summary>
                /// Requests without members carry only the UniqueDeviceId that the helpers set.
                /// </summary>
                [JsonContract("NW_OpenDeviceRequest")]
                public class OpenDeviceRequest : BaseDeviceClientRequest
                {
                }

                [JsonContract("NW_OpenDeviceResponse")]
                public class OpenDeviceResponse : BaseResponse
                {
                    /// <summary>
                    /// Supplies a fixed result text for this response. Success is read from the
                    /// boolean Result parameter instead of using the base rule.
                    /// </summary>
                    [JsonIgnore]
                    public override string ResultText => "Error occurred while starting the device";

                    [JsonIgnore]
                    public override bool Successful => GetParameter<bool>("Result");

                    public OpenDeviceResponse()
                    {
                    }
                }

                [JsonContract("NW_CloseDeviceRequest")]
                public class CloseDeviceRequest : BaseDeviceClientRequest
                {
                }

                [JsonContract("NW_CloseDeviceResponse")]
                public class CloseDeviceResponse : BaseResponse
                {
                }

                [JsonContract("NW_ReadLockerInfoRequest")]
                public class ReadLockerInfoRequest : BaseDeviceClientRequest
                {
                }

                [JsonContract("NW_ReadLockerInfoResponse")]
                public class ReadLockerInfoResponse : BaseResponse
                {
                    /// <summary>
                    /// Maps the whole Parameters JSON object onto the list. The custom converter,
                    /// not the parameter store, therefore decides how segments are read.
                    /// </summary>
                    [JsonProperty(PropertyName = "Parameters")]
                    [JsonConverter(typeof(JsonNetWriterLockerInfoConverter))]
                    public List<NetWriterLockerInfo> LockerSegments { get; set; }
                }

                [JsonContract("NW_GetCardUniqueNumberRequest")]
                public class GetCardUniqueNumberRequest : BaseDeviceClientRequest
                {
                }

                [JsonContract("NW_GetCardUniqueNumberResponse")]
                public class GetCardUniqueNumberResponse : BaseResponse
                {
                    /// <summary>
                    /// The value lives in the Result parameter. JsonIgnore keeps this alias from
                    /// also being written as a separate JSON field.
                    /// </summary>
                    [JsonIgnore]
                    public string CardUniqueNumber { get { return GetParameter<string>("Result"); } set { SetParameter("Result", value); } }
                }

                [JsonContract("NW_SetBeepOnRequest")]
                public class SetBeepOnWithDurationRequest : BaseSignalWithDurationRequest
                {
                }

                [JsonContract("NW_SetBeepOnResponse")]
                public class SetBeepOnWithDurationResponse : BaseResponse
                {
                }

                [JsonContract("NW_SetBeepOffRequest")]
                public class SetBeepOffRequest : BaseSignalRequest
                {
                }

                [JsonContract("NW_SetBeepOffResponse")]
                public class SetBeepOffResponse : BaseResponse
                {
                }

                [JsonContract("NW_SetLEDOnRequest")]
                public class SetLEDOnWithDurationRequest : BaseSignalWithColorAndDurationRequest
                {
                }

                [JsonContract("NW_SetLEDOnResponse")]
                public class SetLEDOnWithDurationResponse : BaseResponse
                {
                }

                [JsonContract("NW_SetLEDOffRequest")]
                public class SetLEDOffRequest : BaseSignalWithColorRequest
                {
                }

                [JsonContract("NW_SetLEDOffResponse")]
                public class SetGreenLEDOffResponse : BaseResponse
                {
                }

                [JsonContract("NW_WriteLockerInfoRequest")]
                public class WriteLockerInfoRequest : BaseDeviceClientRequest
                {
                    /// <summary>
                    /// The list is stored as a request parameter under the key LockerSegments, so
                    /// it is serialized inside the parameters rather than as its own property.
                    /// </summary>
                    [JsonIgnore]
                    public List<NetWriterLockerInfo> LockerSegments { get { return GetParameter<List<NetWriterLockerInfo>>("LockerSegments"); } set { SetParameter("LockerSegments", value); } }
                }

                [JsonContract("NW_WriteLockerInfoResponse")]
                public class WriteLockerInfoResponse : BaseResponse
                {
                    /// <summary>
                    /// Success comes from the boolean Result parameter of the write reply.
                    /// </summary>
                    [JsonIgnore]
                    public override bool Successful => GetParameter<bool>("Result");
                }

                [JsonContract("NW_GetDeviceInfoRequest")]
                public class GetDeviceInformationRequest : BaseDeviceClientRequest
                {
                }

                [JsonContract("NW_GetDeviceInfoResponse")]
                public class GetDeviceInformationResponse : BaseResponse
                {
                    [JsonIgnore]
                    public string DeviceModel => GetParameter<string>("DeviceName");

                    /// <summary>
                    /// Version.Parse throws ArgumentNullException when the parameter is missing. It
                    /// also rejects a string with only one component, so "1" throws while "1.0"
                    /// parses.
                    /// </summary>
                    [JsonIgnore]
                    public Version BootloaderVersion => Version.Parse(GetParameter<string>("BootloaderVersion"));

                    [JsonIgnore]
                    public Version FirmwareVersion => Version.Parse(GetParameter<string>("FirmwareVersion"));

                    [JsonIgnore]
                    public Version HardwareVersion => Version.Parse(GetParameter<string>("HardwareVersion"));

                    [JsonIgnore]
                    public string SerialNumber => GetParameter<string>("SerialNumber");
                }

                [JsonContract("NW_CardDetectedNotification")]
                public class CardDetectedNotification : BaseDeviceNotification
                {
                    /// <summary>
                    /// Returns null when CardData is absent. Otherwise each array element is
                    /// deserialized as the nested LockerSegment class below, which here hides the
                    /// NW.LockerSegment enum, and the result is copied into a list of the base
                    /// type.
                    /// </summary>
                    [JsonIgnore]
                    public List<NetWriterLockerInfo> CardData { get { var ja = GetParameter<JArray>("CardData"); return ja == null ? null : new List<NetWriterLockerInfo>(ja.ToObject<List<LockerSegment>>()); } }

                    /// <summary>
                    /// Each override just delegates to the NetWriterLockerInfo property. Its only
                    /// purpose is to attach the device's short JSON key, such as SID, FID or
                    /// UseCnt, so that ToObject can match the card data fields.
                    /// </summary>
                    public class LockerSegment : NetWriterLockerInfo
                    {
                        [JsonProperty(PropertyName = "SID")]
                        public override uint SegmentId { get { return base.SegmentId; } set { base.SegmentId = value; } }

                        [JsonProperty(PropertyName = "Valid")]
                        public override bool IsValid { get { return base.IsValid; } set { base.IsValid = value; } }

                        [JsonProperty(PropertyName = "FID")]
                        public override uint Fid { get { return base.Fid; } set { base.Fid = value; } }

                        [JsonProperty(PropertyName = "LN")]
                        public override uint LockerNumber { get { return base.LockerNumber; } set { base.LockerNumber = value; } }

                        [JsonProperty(PropertyName = "BattInf")]
                        public override uint BatteryStatus { get { return base.BatteryStatus; } set { base.BatteryStatus = value; } }

                        [JsonProperty(PropertyName = "SubFID")]
                        public override byte SubFid { get { return base.SubFid; } set { base.SubFid = value; } }

                        [JsonProperty(PropertyName = "UseCnt")]
                        public override uint UseCount { get { return base.UseCount; } set { base.UseCount = value; } }

                        [JsonProperty(PropertyName = "CType")]
                        public override MifareSegmentType SegmentType { get { return base.SegmentType; } set { base.SegmentType = value; } }

                        [JsonProperty(PropertyName = "VFrom")]
                        public override DateTime ValidFrom { get { return base.ValidFrom; } set { base.ValidFrom = value; } }

                        [JsonProperty(PropertyName = "VTo")]
                        public override DateTime ValidTo { get { return base.ValidTo; } set { base.ValidTo = value; } }

                        [JsonProperty(PropertyName = "Locked")]
                        public override bool IsLocked { get { return base.IsLocked; } set { base.IsLocked = value; } }

                        [JsonProperty(PropertyName = "ChkUseTime")]
                        public override bool CheckMaxUsingTimePeriod { get { return base.CheckMaxUsingTimePeriod; } set { base.CheckMaxUsingTimePeriod = value; } }
                    }

                    [JsonIgnore]
                    public string CardNumber { get { return GetParameter<string>("DataCarrierUID"); } set { SetParameter("DataCarrierUID", value); } }

                    [JsonIgnore]
                    public bool IsCertificateValid { get { return GetParameter<bool>("CertificateOk"); } set { SetParameter("CertificateOk", value); } }

                    [JsonIgnore]
                    public uint Iso4Byte { get { return GetParameter<uint>("Iso4Byte"); } set { SetParameter("Iso4Byte", value); } }

                    [JsonIgnore]
                    public MifareCardType MifareCardType { get { return GetParameter<MifareCardType>("MifareCardType"); } set { SetParameter("MifareCardType", value); } }

                    [JsonIgnore]
                    public RFIDStandard RFIDStandard { get { return GetParameter<RFIDStandard>("RFIDStandard"); } set { SetParameter("RFIDStandard", value); } }

                    [JsonIgnore]
                    public byte[] ThirdPartySegmentData { get { return GetParameter<byte[]>("ThirdPartySegmentData"); } set { SetParameter("ThirdPartySegmentData", value); } }
                }

                [JsonContract("NW_CardLostNotification")]
                public class CardLostNotification : BaseDeviceNotification
                {
                }

                [JsonContract("NW_ConnectionLostNotification")]
                public class ConnectionLostNotification : BaseDeviceNotification
                {
                }

                [JsonContract("NW_ConnectionReopenedNotification")]
                public class ConnectionRecoveredNotification : BaseDeviceNotification
                {
                }

                /// <summary>
                /// With no explicit values, declaration order makes Red 0 and Green 1.
                /// </summary>
                public enum Color
                {
                    Red,
                    Green
                }

                /// <summary>
                /// The SendSignal overloads require a concrete type derived from one of these bases
                /// with a public parameterless constructor, because they create it with new T().
                /// </summary>
                public abstract class BaseSignalRequest : BaseDeviceClientRequest
                {
                    protected BaseSignalRequest()
                    {
                    }
                }

                public abstract class BaseSignalWithColorRequest : BaseSignalRequest
                {
                    /// <summary>
                    /// Stored under the lowercase key "color", the same key that
                    /// BaseSignalWithColorAndDurationRequest uses.
                    /// </summary>
                    [JsonIgnore]
                    public Color Color { get { return GetParameter<Color>("color"); } set { SetParameter("color", value); } }

                    protected BaseSignalWithColorRequest()
                    {
                    }
                }

                public abstract class BaseSignalWithDurationRequest : BaseSignalRequest
                {
                    /// <summary>
                    /// Stored under the lowercase key "duration". The colour-and-duration base
                    /// inherits this property unchanged.
                    /// </summary>
                    [JsonIgnore]
                    public uint Duration { get { return GetParameter<uint>("duration"); } set { SetParameter("duration", value); } }

                    protected BaseSignalWithDurationRequest()
                    {
                    }
                }

                /// <summary>
                /// Derives from the duration base and redeclares Color under the same "color" key,
                /// because a class cannot inherit from both the colour base and the duration base.
                /// </summary>
                public abstract class BaseSignalWithColorAndDurationRequest : BaseSignalWithDurationRequest
                {
                    [JsonIgnore]
                    public Color Color { get { return GetParameter<Color>("color"); } set { SetParameter("color", value); } }

                    protected BaseSignalWithColorAndDurationRequest()
                    {
                    }
                }

                #endregion
            }
        }
    }
}
