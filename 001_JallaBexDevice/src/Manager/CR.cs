/*
 * Drives one card reader through a Direct.Connect client by sending typed JSON requests tagged
 * with the device's UniqueDeviceId. The constructor reduces the segment configuration and site key
 * to three optional settings. StartDevice opens the device and then sends each of those settings
 * as a reader property. Connection notifications, filtered to this device's id, switch the
 * reported status between Offline and Online. Protected command helpers wrap request/response
 * pairs for derived classes; some wait on the reply and others only send. The nested classes
 * define the wire contracts and keep their fields as named parameters rather than plain JSON
 * properties.
 */
using Newtonsoft.Json;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            public abstract partial class CR : DC
            {
                /// <summary>
                /// Holds "CardInReaderAndLockerSegment" or null; StartDevice sends the AutoScanMode
                /// property only when this is non-empty.
                /// </summary>
                private readonly String autoScanMode;
                /// <summary>
                /// The single configured locker segment address, or null when none is configured;
                /// StartDevice sends it as the LockerSegmentSector property.
                /// </summary>
                private readonly Int32? lockerSegmentSector;
                /// <summary>
                /// Sent to the reader as the MasterKey property on start; a null or empty key sends
                /// nothing.
                /// </summary>
                private readonly String siteKey;

                protected CR(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, Int64 id, String name, Int32 requestTimeout, DeviceDataCarrierSegmentDto segmentConfiguration, String siteKey)
                        : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                    // The mode is set only when a configuration exists and
                    // PreventCheckoutWhenLocked is true; a null configuration or a false flag
                    // leaves it null.
                    this.autoScanMode = segmentConfiguration != null && segmentConfiguration.PreventCheckoutWhenLocked ? "CardInReaderAndLockerSegment" : null;
                    // A null configuration, null Addresses or an empty list all give null, and one
                    // address such as [3] gives 3. SingleOrDefault throws
                    // InvalidOperationException if the list holds more than one address, so the
                    // constructor fails in that case.
                    this.lockerSegmentSector = segmentConfiguration?.Addresses?.Cast<Byte?>().SingleOrDefault();
                    this.siteKey = siteKey;
                }

                #region Device
                /// <summary>
                /// The order matters: the device must be opened before any property is set on it.
                /// Each property request is waited on before the next one is sent, and settings
                /// that are not configured are skipped.
                /// </summary>
                protected sealed override void StartDevice()
                {
                    // Every later request in this method targets the device that this call opens.
                    client.Send(new OpenDeviceRequest { UniqueDeviceId = UniqueDeviceId }).WaitForSuccess();
                    if (!String.IsNullOrEmpty(siteKey))
                    {
                        // Sent only when a site key was passed to the constructor.
                        client.Send(new SetCardReaderPropertyRequest { UniqueDeviceId = UniqueDeviceId, PropertyName = "MasterKey", Value = siteKey }).WaitForSuccess();
                    }
                    if (lockerSegmentSector.HasValue)
                    {
                        // The nullable value is unwrapped here; for example, a configured address
                        // of 3 is sent as LockerSegmentSector = 3.
                        client.Send(new SetCardReaderPropertyRequest { UniqueDeviceId = UniqueDeviceId, PropertyName = "LockerSegmentSector", Value = lockerSegmentSector.Value }).WaitForSuccess();
                    }
                    if (!String.IsNullOrEmpty(autoScanMode))
                    {
                        // Sent only when PreventCheckoutWhenLocked was set, so readers without
                        // that option keep their default scan mode.
                        client.Send(new SetCardReaderPropertyRequest { UniqueDeviceId = UniqueDeviceId, PropertyName = "AutoScanMode", Value = autoScanMode }).WaitForSuccess();
                    }
                }

                /// <summary>
                /// This builds one line such as "Model (LORRIVEX Direct.Connect v; Firmware f; Hardware
                /// Rev. h; Serial No. s)". The serial part is left out when it is blank or
                /// whitespace.
                /// </summary>
                protected override void InitializeDeviceInformation()
                {
                    var information = new List<String>();
                    information.Add(String.Format("LORRIVEX Direct.Connect {0}", client.Version));
                    // A round trip to the reader that is bounded by client.ReadTimeout; see
                    // GetDeviceInformation below.
                    var deviceInformationResult = GetDeviceInformation();
                    information.Add(String.Format("Firmware {0}", deviceInformationResult.FirmwareVersion));
                    information.Add(String.Format("Hardware Rev. {0}", deviceInformationResult.HardwareVersion));
                    if (!String.IsNullOrWhiteSpace(deviceInformationResult.SerialNumber))
                    {
                        information.Add("Serial No. " + deviceInformationResult.SerialNumber);
                    }
                    UpdateDeviceInformation(deviceInformationResult.DeviceModel + " (" + String.Join("; ", information) + ")");
                }

                /// <summary>
                /// Ties the notification filters to this instance's own UniqueDeviceId.
                /// </summary>
                protected sealed override void RegisterReceiver()
                {
                    RegisterReceiver(UniqueDeviceId);
                }

                /// <summary>
                /// The id is captured by both filter lambdas, so notifications for other devices on
                /// the same client never reach the handlers below.
                /// </summary>
                protected override void RegisterReceiver(String uniqueDeviceId)
                {
                    RegisterReceiver<ConnectionLostNotification>(CR_ConnectionLost, e => e.UniqueDeviceId == uniqueDeviceId);
                    RegisterReceiver<ConnectionRecoveredNotification>(CR_ConnectionRecovered, e => e.UniqueDeviceId == uniqueDeviceId);
                }

                /// <summary>
                /// Unlike StartDevice, which uses WaitForSuccess, this waits with WaitForResult.
                /// </summary>
                protected sealed override void StopDevice()
                {
                    client.Send(new CloseDeviceRequest { UniqueDeviceId = UniqueDeviceId }).WaitForResult();
                }

                /// <summary>
                /// Only changes the reported status; it sends no request to the device.
                /// </summary>
                private void CR_ConnectionLost(ConnectionLostNotification e)
                {
                    logger.Debug("Device disconnected!");
                    UpdateStatus(ConnectionStatus.Offline);
                }

                /// <summary>
                /// The counterpart of CR_ConnectionLost; it sets the status back to Online.
                /// </summary>
                private void CR_ConnectionRecovered(ConnectionRecoveredNotification e)
                {
                    logger.Debug("Device connected!");
                    UpdateStatus(ConnectionStatus.Online);
                }
                #endregion
                #region time
                /// <summary>
                /// Converts local time to UTC and then adds the zone's standard BaseUtcOffset,
                /// which leaves out daylight saving. For example, in a zone with a base offset of
                /// +01:00 during summer time, a local time of 14:00 is 12:00 UTC, so this returns
                /// 13:00. The Kind of the result stays Utc.
                /// </summary>
                protected override DateTime Now
                {
                    get
                    {
                        return DateTime.Now.ToUniversalTime() + TimeZoneInfo.Local.BaseUtcOffset;
                    }
                }

                /// <summary>
                /// Applies the same UTC-plus-BaseUtcOffset shift as Now to the local StartOfDay
                /// value.
                /// </summary>
                protected override DateTime StartOfDay
                {
                    get
                    {
                        return DateTime.Now.StartOfDay().ToUniversalTime() + TimeZoneInfo.Local.BaseUtcOffset;
                    }
                }

                /// <summary>
                /// Applies the same UTC-plus-BaseUtcOffset shift as Now to the local EndOfDay
                /// value.
                /// </summary>
                protected override DateTime EndOfDay
                {
                    get
                    {
                        return DateTime.Now.EndOfDay().ToUniversalTime() + TimeZoneInfo.Local.BaseUtcOffset;
                    }
                }
                #endregion
                #region Commands
                /// <summary>
                /// Waits with client.ReadTimeout; the result comes from the Parameters object of
                /// the response, as decoded by JsonSegmentConverter.
                /// </summary>
                protected BaseLockerInfo GetLockerInfo()
                {
                    var response = client.Send<GetLockerInfoResponse>(new GetLockerInfoRequest { UniqueDeviceId = UniqueDeviceId }).WaitForSuccess(client.ReadTimeout);
                    return response.LockerInfo;
                }

                /// <summary>
                /// The number is taken from the response's "Result" parameter, which here holds a
                /// string rather than a success flag.
                /// </summary>
                protected String GetCardUniqueNumber()
                {
                    var response = client.Send<GetCardUniqueNumberResponse>(new GetCardUniqueNumberRequest { UniqueDeviceId = UniqueDeviceId }).WaitForSuccess(client.ReadTimeout);
                    return response.CardUniqueNumber;
                }

                /// <summary>
                /// Returns the whole response; InitializeDeviceInformation reads its model,
                /// firmware, hardware and serial fields.
                /// </summary>
                protected GetDeviceInformationResponse GetDeviceInformation()
                {
                    return client.Send<GetDeviceInformationResponse>(new GetDeviceInformationRequest { UniqueDeviceId = UniqueDeviceId }).WaitForSuccess(client.ReadTimeout);
                }

                /// <summary>
                /// Only sends the request and does not wait on a reply, unlike the command helpers
                /// above. The type constraint limits T to the Set...Request classes that carry no
                /// duration.
                /// </summary>
                protected void SendSignal<T>()
                    where T : BaseSignalRequest, new()
                {
                    client.Send(new T { UniqueDeviceId = UniqueDeviceId });
                }

                /// <summary>
                /// Same as the overload above, except that the duration is stored in the request's
                /// "duration" parameter.
                /// </summary>
                protected void SendSignal<T>(UInt16 duration)
                    where T : BaseSignalWithDurationRequest, new()
                {
                    client.Send(new T { UniqueDeviceId = UniqueDeviceId, Duration = duration });
                }

                /// <summary>
                /// Each non-zero argument turns on its output with the value divided by 100 as a
                /// byte, so 250 becomes 2 and 50 becomes 0 while the output is still marked active.
                /// Integer division truncates the value, and in an unchecked context 30000 gives
                /// 300, which wraps to 44. A zero argument leaves that output's flag and duration
                /// unset.
                /// </summary>
                protected void SetOutputs(UInt16 beeper, UInt16 green, UInt16 red)
                {
                    var request = new SetOutputsRequest { UniqueDeviceId = UniqueDeviceId };
                    if (beeper > 0)
                    {
                        request.BeeperActive = true;
                        request.BeeperDuration = (Byte) (beeper / 100);
                    }
                    if (green > 0)
                    {
                        request.GreenLEDActive = true;
                        request.GreenLEDDuration = (Byte) (green / 100);
                    }
                    if (red > 0)
                    {
                        request.RedLEDActive = true;
                        request.RedLEDDuration = (Byte) (red / 100);
                    }
                    // Fire-and-forget: the reply is not waited on.
                    client.Send(request);
                }

                /// <summary>
                /// The Legic locker info is sent as given, whereas the ISO and Mifare overloads
                /// below first set ValidFrom to Now.
                /// </summary>
                protected WriteLockerInfoLegicResponse WriteLockerInfo(LegicLockerInfo lockerInfo)
                {
                    return client.Send<WriteLockerInfoLegicResponse>(new WriteLockerInfoLegicRequest { UniqueDeviceId = UniqueDeviceId, LockerInfo = lockerInfo }).WaitForSuccess();
                }

                protected WriteLockerInfoISOResponse WriteLockerInfo(ISOLockerInfo lockerInfo)
                {
                    // With sets ValidFrom to the shifted local standard time from Now before the
                    // request is built.
                    return client.Send<WriteLockerInfoISOResponse>(new WriteLockerInfoISORequest { UniqueDeviceId = UniqueDeviceId, LockerInfo = lockerInfo.With(info => { info.ValidFrom = Now; }) }).WaitForSuccess();
                }

                protected WriteLockerInfoMifareResponse WriteLockerInfo(MifareLockerInfo lockerInfo)
                {
                    // Same as the ISO overload, but it uses the Mifare request and response
                    // contracts.
                    return client.Send<WriteLockerInfoMifareResponse>(new WriteLockerInfoMifareRequest { UniqueDeviceId = UniqueDeviceId, LockerInfo = lockerInfo.With(info => { info.ValidFrom = Now; }) }).WaitForSuccess();
                }

                #endregion
                #region Classes and Structs
                /// <summary>
                /// Shared base for the typed write requests; the locker info is stored in the
                /// "lockerInfo" parameter and the property itself is left out of the JSON.
                /// </summary>
                public abstract class BaseWriteLockerInfoRequest<T> : BaseDeviceServerRequest where T : BaseLockerInfo
                {
                    [JsonIgnore]
                    public T LockerInfo
                    {
                        get
                        {
                            return GetParameter<T>("lockerInfo");
                        }
                        set
                        {
                            SetParameter("lockerInfo", value);
                        }
                    }
                }

                /// <summary>
                /// Success is read from the reply's boolean "Result" parameter.
                /// </summary>
                public abstract class BaseWriteLockerInfoResponse : BaseResponse
                {
                    [JsonIgnore]
                    public override Boolean Successful
                    {
                        get
                        {
                            return GetParameter<Boolean>("Result");
                        }
                    }
                }

                /// <summary>
                /// Carries no data of its own; it exists so that SendSignal&lt;T&gt;() can
                /// constrain T.
                /// </summary>
                public abstract class BaseSignalRequest : BaseDeviceClientRequest
                { }

                /// <summary>
                /// Adds a duration in the "duration" parameter for the signal variants whose
                /// contract names end in 2.
                /// </summary>
                public abstract class BaseSignalWithDurationRequest : BaseSignalRequest
                {
                    [JsonIgnore]
                    public UInt16 Duration
                    {
                        get
                        {
                            return GetParameter<UInt16>("duration");
                        }
                        set
                        {
                            SetParameter("duration", value);
                        }
                    }
                }
                #endregion
                #region open close
                [JsonContract("CR_OpenDeviceRequest")]
                public class OpenDeviceRequest : BaseDeviceClientRequest
                {
                }

                /// <summary>
                /// ResultText always returns the same fixed message, whatever the reply contains;
                /// Successful reads the boolean "Result" parameter.
                /// </summary>
                [JsonContract("CR_OpenDeviceResponse")]
                public class OpenDeviceResponse : BaseResponse
                {
                    [JsonIgnore]
                    public override String ResultText
                    {
                        get
                        {
                            return "Error occurred while starting the device";
                        }
                    }

                    [JsonIgnore]
                    public override Boolean Successful
                    {
                        get
                        {
                            return GetParameter<Boolean>("Result");
                        }
                    }
                }

                [JsonContract("CR_CloseDeviceRequest")]
                public class CloseDeviceRequest : BaseDeviceClientRequest
                {
                }

                /// <summary>
                /// Adds no members, so success is judged entirely by BaseResponse.
                /// </summary>
                [JsonContract("CR_CloseDeviceResponse")]
                public class CloseDeviceResponse : BaseResponse
                {
                }
                #endregion
                #region Commands
                [JsonContract("CR_GetLockerInfoRequest")]
                public class GetLockerInfoRequest : BaseDeviceClientRequest
                {
                }

                /// <summary>
                /// Unlike the other responses, this one maps the whole "Parameters" JSON object
                /// through JsonSegmentConverter instead of reading a single named parameter.
                /// </summary>
                [JsonContract("CR_GetLockerInfoResponse")]
                public class GetLockerInfoResponse : BaseResponse
                {
                    [JsonProperty(PropertyName = "Parameters")]
                    [JsonConverter(typeof(JsonSegmentConverter))]
                    public BaseLockerInfo LockerInfo { get; set; }
                }

                [JsonContract("CR_GetCardUniqueNumberRequest")]
                public class GetCardUniqueNumberRequest : BaseDeviceClientRequest
                {
                }

                /// <summary>
                /// Here "Result" holds the card number string, not a success flag.
                /// </summary>
                [JsonContract("CR_GetCardUniqueNumberResponse")]
                public class GetCardUniqueNumberResponse : BaseResponse
                {
                    [JsonIgnore]
                    public String CardUniqueNumber
                    {
                        get
                        {
                            return GetParameter<String>("Result");
                        }
                        set
                        {
                            SetParameter("Result", value);
                        }
                    }
                }

                /// <summary>
                /// The beeper, green LED and red LED each have three contracts: a request ending in
                /// 1 with no duration, one ending in 2 with a duration, and an Off request.
                /// </summary>
                [JsonContract("CR_SetBeepOnRequest1")]
                public class SetBeepOnRequest : BaseSignalRequest
                { }

                [JsonContract("CR_SetBeepOnResponse1")]
                public class SetBeepOnResponse : BaseResponse
                { }

                /// <summary>
                /// Used with SendSignal&lt;T&gt;(UInt16), which fills in Duration.
                /// </summary>
                [JsonContract("CR_SetBeepOnRequest2")]
                public class SetBeepOnWithDurationRequest : BaseSignalWithDurationRequest
                { }

                [JsonContract("CR_SetBeepOnResponse2")]
                public class SetBeepOnWithDurationResponse : BaseResponse
                { }

                /// <summary>
                /// Turns the beeper off; it has no duration and is sent through
                /// SendSignal&lt;T&gt;().
                /// </summary>
                [JsonContract("CR_SetBeepOffRequest")]
                public class SetBeepOffRequest : BaseSignalRequest
                { }

                [JsonContract("CR_SetBeepOffResponse")]
                public class SetBeepOffResponse : BaseResponse
                { }

                /// <summary>
                /// The green LED contracts follow the same 1 / 2 / Off pattern as the beeper
                /// contracts above.
                /// </summary>
                [JsonContract("CR_SetGreenLEDOnRequest1")]
                public class SetGreenLEDOnRequest : BaseSignalRequest
                { }

                [JsonContract("CR_SetGreenLEDOnResponse1")]
                public class SetGreenLEDOnResponse : BaseResponse
                { }

                [JsonContract("CR_SetGreenLEDOnRequest2")]
                public class SetGreenLEDOnWithDurationRequest : BaseSignalWithDurationRequest
                { }

                [JsonContract("CR_SetGreenLEDOnResponse2")]
                public class SetGreenLEDOnWithDurationResponse : BaseResponse
                { }

                [JsonContract("CR_SetGreenLEDOffRequest")]
                public class SetGreenLEDOffRequest : BaseSignalRequest
                { }

                [JsonContract("CR_SetGreenLEDOffResponse")]
                public class SetGreenLEDOffResponse : BaseResponse
                { }

                /// <summary>
                /// The red LED contracts mirror the green LED set, including the numbered names of
                /// the on variants.
                /// </summary>
                [JsonContract("CR_SetRedLEDOnRequest1")]
                public class SetRedLEDOnRequest : BaseSignalRequest
                { }

                [JsonContract("CR_SetRedLEDOnResponse1")]
                public class SetRedLEDOnResponse : BaseResponse
                { }

                [JsonContract("CR_SetRedLEDOnRequest2")]
                public class SetRedLEDOnWithDurationRequest : BaseSignalWithDurationRequest
                { }

                [JsonContract("CR_SetRedLEDOnResponse2")]
                public class SetRedLEDOnWithDurationResponse : BaseResponse
                { }

                /// <summary>
                /// The last signal contract; like the other Off requests, it has no duration.
                /// </summary>
                [JsonContract("CR_SetRedLEDOffRequest")]
                public class SetRedLEDOffRequest : BaseSignalRequest
                { }

                [JsonContract("CR_SetRedLEDOffResponse")]
                public class SetRedLEDOffResponse : BaseResponse
                { }
                #endregion
            }
        }
    }
}
