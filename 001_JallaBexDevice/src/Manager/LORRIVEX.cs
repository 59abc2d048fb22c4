/*
 * Defines the JSON messages and behaviour of G7 access readers that are driven through a
 * request/response client. Each request and event class stores its values as named parameters
 * rather than serialized properties, and its JsonContract name ties it to a device command or
 * event. BaseAccess adds locker check-in and checks the stored card identification against an
 * expected number. Access unlocks without a reader name and requires application version 1.2.0.
 * AdvancedAccess unlocks a named reader and lists its readers as relays. Access.Compatibility
 * pushes locker-segment and fingerprint settings to the device during Initialize, through its own
 * configuration connection.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NodaTime;
using NodaTime.Text;
using NodaTime.Extensions;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.G7;
using JallaBex.API;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

namespace JallaBex.Device.Manager
{
	public static partial class LORRIVEX
	{
		/// <summary>
		/// Pelnorex G7 devices
		/// </summary>
		public abstract partial class G7 : Device
		{
			public abstract partial class BaseAccess : G7, ILockerInfoDevice, IRelayDevice
			{
				/// <summary>
				/// Url is the REST path this locker-info event is bound to; no other member is
				/// added.
				/// </summary>
				[DataContract]
				private class ReadLockerInfoEventDto : LockerInfoEventDto
				{
					public override string Url { get { return "/rest-api/device/lorrivex/access/lockerinfo"; } }
				}

				[DataContract]
				protected class ReadRelayInfoEventDto : RelayInfoEventDto
				{
					public override string Url { get { return "/rest-api/device/lorrivex/access/relayinfo"; } }
				}

				/// <summary>
				/// Every property is JsonIgnore, so nothing is serialized from the property itself.
				/// Values go through Get/SetParameter under the device's own names; for example,
				/// ReaderName is stored as "Device".
				/// </summary>
				[JsonContract("App.SetAppState")]
				public class SetStateRequest : BaseRequest
				{
					[JsonIgnore]
					public string DisplayText { get { return GetParameter<string>("DisplayText"); } set { SetParameter("DisplayText", value); } }
					[JsonIgnore]
					public string Icon { get { return GetParameter<string>("IconName"); } set { SetParameter("IconName", value); } }
					[JsonIgnore]
					public string ReaderName { get { return GetParameter<string>("Device"); } set { SetParameter("Device", value); } }
					[JsonIgnore]
					public AppState State { get { return GetParameter<AppState>("AppState"); } set { SetParameter("AppState", value); } }
					/// <summary>
					/// Timeout is stored as whole milliseconds, and the long cast truncates: 1.5 s
					/// becomes 1500, and 2.7 ms becomes 2.
					/// </summary>
					[JsonIgnore]
					public TimeSpan Timeout { get { return TimeSpan.FromMilliseconds(GetParameter<long>("Timeout_ms")); } set { SetParameter("Timeout_ms", (long)value.TotalMilliseconds); } }
				}

				/// <summary>
				/// The response carries the same contract name as its request, which pairs the two
				/// messages.
				/// </summary>
				[JsonContract("App.SetAppState")]
				public class SetAppStateResponse : BaseResponse
				{
				}

				[JsonContract("App.StartDenyProcess")]
				public class DenyRequest : BaseRequest
				{
					[JsonIgnore]
					public string DisplayText { get { return GetParameter<string>("DisplayText"); } set { SetParameter("DisplayText", value); } }
					[JsonIgnore]
					public string Icon { get { return GetParameter<string>("IconName"); } set { SetParameter("IconName", value); } }
				}

				[JsonContract("App.StartDenyProcess")]
				public class DenyResponse : BaseResponse
				{
				}

				[JsonContract("App.StartUnlockProcess")]
				public class UnlockRequest : BaseRequest
				{
					[JsonIgnore]
					public string DisplayText { get { return GetParameter<string>("DisplayText"); } set { SetParameter("DisplayText", value); } }
					[JsonIgnore]
					public string Icon { get { return GetParameter<string>("IconName"); } set { SetParameter("IconName", value); } }
					[JsonIgnore]
					public string ReaderName { get { return GetParameter<string>("Device"); } set { SetParameter("Device", value); } }
					/// <summary>
					/// Unlike the typed getters, Relays (and Segments below) read the raw parameter
					/// and cast it, so the stored value must already be a List of that element type
					/// or the cast throws.
					/// </summary>
					[JsonIgnore]
					public List<Relay> Relays { get { return (List<Relay>)GetParameter("Relays"); } set { SetParameter("Relays", value); } }
					[JsonIgnore]
					public TimeSpan UnlockingTime { get { return TimeSpan.FromMilliseconds(GetParameter<long>("UnlockingTime_ms")); } set { SetParameter("UnlockingTime_ms", (long)value.TotalMilliseconds); } }
				}

				[JsonContract("App.StartUnlockProcess")]
				public class UnlockResponse : BaseResponse
				{
				}

				[JsonContract("App.StartLockerCheckInProcess")]
				public class StartLockerCheckinRequest : BaseRequest
				{
					[JsonIgnore]
					public string DisplayText { get { return GetParameter<string>("DisplayText"); } set { SetParameter("DisplayText", value); } }
					[JsonIgnore]
					public List<LockerSegment> Segments { get { return (List<LockerSegment>)GetParameter("Segments"); } set { SetParameter("Segments", value); } }
				}

				[JsonContract("App.StartLockerCheckInProcess")]
				public class StartLockerCheckinResponse : BaseResponse
				{
				}

				/// <summary>
				/// Extends the identification event with a mediaType field and gives it its own
				/// REST path.
				/// </summary>
				[DataContract]
				private class CardIdentificationRequestDto : CardIdentificationEventDto
				{
					[DataMember(Name = "mediaType")]
					public string MediaType { get; set; }

					public override string Url
					{
						get { return "/rest-api/device/lorrivex/access/identification"; }
					}
				}

				[DataContract]
				private class CardIdentificationResponseDto
				{
					[DataMember(Name = "isAuthorized")]
					public bool IsAuthorized { get; set; }

					[DataMember(Name = "text")]
					public string Text { get; set; }
				}

				/// <summary>
				/// The result is read-only. It exposes the device's SuccessCount, Result and Device
				/// parameters as Count, Successful and ReaderName.
				/// </summary>
				[JsonContract("App.LockerCheckInProcessResult")]
				public class LockerCheckinResultEvent : BaseMessage
				{
					[JsonIgnore]
					public uint Count { get { return GetParameter<uint>("SuccessCount"); } }
					[JsonIgnore]
					public bool Successful { get { return GetParameter<bool>("Result"); } }
					[JsonIgnore]
					public string ReaderName { get { return GetParameter<string>("Device"); } }
				}

				[JsonContract("App.UnlockProcessResult")]
				public class UnlockProcessResultEvent : BaseMessage
				{
					/// <summary>
					/// Success is read from the "Feedback" parameter, not from "Result".
					/// </summary>
					[JsonIgnore]
					public bool Successful { get { return GetParameter<bool>("Feedback"); } }
				}

				/// <summary>
				/// The method returns only after WaitForSuccess on the sent request has completed.
				/// </summary>
				protected void StartLockerCheckin(string text, List<LockerSegment> segments)
				{
					client.Send(new StartLockerCheckinRequest
					{
						DisplayText = text,
						Segments = segments
					}).WaitForSuccess();
				}

				/// <summary>
				/// Both failures use the same error key. A null identification or an empty
				/// CardInformation gives "No card". Any other difference gives "Wrong card", using
				/// an exact, case-sensitive string comparison, so an expected "00123" against a
				/// card reading "123" throws.
				/// </summary>
				protected void ValidateCard(string expectedNumber)
				{
					if (identification == null || string.IsNullOrEmpty(identification.CardInformation))
						throw new ErrorResponseException("No card detected by reader!", "errormessage.device.invalid.card.number");

					if (identification.CardInformation != expectedNumber)
						throw new ErrorResponseException("Wrong card detected by reader!", "errormessage.device.invalid.card.number");
				}
			}

			public class Access : BaseAccess
			{
				/// <summary>
				/// For two members, the EnumMember value differs from the member name:
				/// OffsetCheckin is "NowOffset" and OffsetMidnight is "MidnightOffset".
				/// </summary>
				[Obsolete("Undocumented internal Pelnorex API")]
				private enum ValidityFlag
				{
					[EnumMember(Value = "Forever")]
					Forever,
					[EnumMember(Value = "NowOffset")]
					OffsetCheckin,
					[EnumMember(Value = "MidnightOffset")]
					OffsetMidnight,
					[EnumMember(Value = "Unchanged")]
					Unchanged,
				}

				[Obsolete("Undocumented internal Pelnorex API")]
				private enum ModificationStrategy
				{
					[EnumMember(Value = "Unchanged")]
					Unchanged,
					[EnumMember(Value = "Clear")]
					Clear,
					[EnumMember(Value = "Set")]
					Set,
				}

				/// <summary>
				/// These attributes link the ItemType value "LockerCheckIn" to
				/// LockerCheckinConfiguration for the subtype converter.
				/// </summary>
				[JsonTypeInfo(Property = "ItemType")]
				[JsonSubType(typeof(LockerCheckinConfiguration), "LockerCheckIn")]
				[JsonConverter(typeof(JsonSubTypeConverter))]
				[Obsolete("Undocumented internal Pelnorex API")]
				private abstract class ConfigurationItem : BaseConfigurationItem
				{
				}

				[Obsolete("Undocumented internal Pelnorex API")]
				private class LockerCheckinConfiguration : ConfigurationItem
				{
					/// <summary>
					/// In NodaTime duration patterns, "HH" is total hours, so 24 hours formats as
					/// "24:00" and does not wrap to "00:00". Only hours and minutes are written, so
					/// seconds are not carried.
					/// </summary>
					private static readonly DurationPattern OffsetPattern = DurationPattern.CreateWithInvariantCulture("HH:mm");
					[JsonIgnore]
					public uint SegmentId { get { return GetParameter<uint>("LockerSegmentNumber"); } set { SetParameter("LockerSegmentNumber", value); } }
					[JsonIgnore]
					public bool ClearLockers { get { return GetParameter<bool>("ClearLockerNumber"); } set { SetParameter("ClearLockerNumber", value); } }
					[JsonIgnore]
					public ModificationStrategy CheckValidUntilFlag { get { return GetParameter<ModificationStrategy>("CheckUseTimeFlag"); } set { SetParameter("CheckUseTimeFlag", value.GetName()); } }
					[JsonIgnore]
					public ValidityFlag ValidityFlag { get { return GetParameter<ValidityFlag>("ValidUntil"); } set { SetParameter("ValidUntil", value.GetName()); } }
					/// <summary>
					/// The offset round-trips through the pattern string. If the stored text does
					/// not parse, ParseResult.Value throws.
					/// </summary>
					[JsonIgnore]
					public TimeSpan ValidUntilOffset { get { return OffsetPattern.Parse(GetParameter<string>("ValidUntilOffset")).Value.ToTimeSpan(); } set { SetParameter("ValidUntilOffset", OffsetPattern.Format(value.ToDuration())); } }
				}

				public Access(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout, string address, string password, DeviceDataCarrierConfigurationDto transponderConfiguration, bool writeLockerInfo, bool verifyFingerprint, bool leadingZeros)
					: base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout, address, password, transponderConfiguration, writeLockerInfo, verifyFingerprint, leadingZeros)
				{
				}

				protected override string Application
				{
					get
					{
						return "Access";
					}
				}

				/// <summary>
				/// The command is not read at all: the unlock is sent with no text and no reader
				/// name.
				/// </summary>
				public override void ActivateRelay(ActivateRelayCommand command)
				{
					Unlock(null, null);
				}

				/// <summary>
				/// The base checks run first. The version comparison then rejects, for example,
				/// 1.1.9 with an UnrecoverableDeviceException.
				/// </summary>
				protected override void ValidateDevice(DeviceInformationResponse deviceInformation)
				{
					base.ValidateDevice(deviceInformation);

					if (deviceInformation.ActiveApplication.Version < new Version("1.2.0"))
						throw new UnrecoverableDeviceException("The G7 Access application was too old. Please verify that app version is >= 1.2.0 and try again.");
				}

				/// <summary>
				/// Reset runs before the request is sent. readerName is accepted but not used in
				/// this class.
				/// </summary>
				protected override void Unlock(string text, string readerName)
				{
					Reset();

					client.Send(new UnlockRequest
					{
						DisplayText = text
					}).WaitForSuccess();
				}

				/// <summary>
				/// Configuration goes through a separate G7.Client.Compatibility built from the
				/// same address and password. Unlock and other traffic use the DirectConnect.Access
				/// base.
				/// </summary>
				public class Compatibility : DirectConnect.Access, IInitializingDevice
				{
					private readonly G7.Client.Compatibility compatibility;
					private readonly DeviceDataCarrierConfigurationDto transponderConfiguration;
					private readonly bool verifyFingerprint;

					public Compatibility(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout, string address, string password, DeviceDataCarrierConfigurationDto transponderConfiguration, bool verifyFingerprint)
						: base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout, address, 8000, null)
					{
						this.transponderConfiguration = transponderConfiguration;
						compatibility = new G7.Client.Compatibility(address, password);
						this.verifyFingerprint = verifyFingerprint;
					}

					public bool Initialize(Command command)
					{
						// segmentConfigurations is null when no transponder configuration was
						// given. Otherwise it keeps only the Pelnorex locker segments.
						var segmentConfigurations = transponderConfiguration?.Segments.Where(config => config.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex).ToList();

						// ToDictionary throws on duplicate group names, and the indexers throw
						// when a group is missing. Because && short-circuits, a false result from
						// ConfigureCheckin skips the compatibility group entirely.
						return compatibility.Execute(client =>
						{
							var groups = client.GetConfiguration().ToDictionary(group => group.Name);
							return ConfigureCheckin(client, groups["access_CheckIn"], segmentConfigurations) && ConfigureCompatibility(client, groups["access_FunlineCompatibility"]);
						});
					}

					private bool ConfigureCompatibility(G7.Client client, ConfigurationGroup configurationGroup)
					{
						// When verifyFingerprint is true the value is "BeforeCardIdent"; when
						// false it is "Online".
						configurationGroup.Parameters["FiuVerificationMode"] = verifyFingerprint ? "BeforeCardIdent" : "Online";
						return client.Configure(configurationGroup);
					}

					private bool ConfigureCheckin(G7.Client client, ConfigurationGroup configurationGroup, List<DeviceDataCarrierSegmentDto> segmentConfigurations)
					{
						// With no segments, nothing is written and true is returned, so Initialize
						// still goes on to the compatibility group.
						if (segmentConfigurations == null || !segmentConfigurations.Any())
							return true;

						// The group's existing Segments parameter is replaced by one item per
						// configured segment, in input order.
						configurationGroup.Parameters["Segments"] = segmentConfigurations.Select(config => CreateLockerCheckin(config)).ToList();
						return client.Configure(configurationGroup);
					}

					/// <summary>
					/// Every item gets its SegmentId from the segment's "SegmentId" setting,
					/// CheckValidUntilFlag Unchanged and ClearLockers false. Only the validity
					/// fields depend on the input.
					/// </summary>
					private static ConfigurationItem CreateLockerCheckin(DeviceDataCarrierSegmentDto input)
					{
						var output = new LockerCheckinConfiguration();
						output.SegmentId = input.Configurations.GetValue<uint>("SegmentId");
						output.CheckValidUntilFlag = ModificationStrategy.Unchanged;
						output.ClearLockers = false;

						if (input.WriteLockerValidity)
						{
							// Nullable.Value throws when WriteLockerValidity is true but no
							// LockerValidity is set; the same holds for the check-in offset below.
							var checkinType = input.LockerValidity.Value;
							if (checkinType == LockerValidity.OffsetCheckin)
							{
								output.ValidityFlag = ValidityFlag.OffsetCheckin;
								output.ValidUntilOffset = input.LockerValidityCheckinOffset.Value;
							}
							else if (checkinType == LockerValidity.DayOfCheckin)
							{
								output.ValidityFlag = ValidityFlag.OffsetMidnight;
								// Validity runs until 24 hours after midnight, which is stored as
								// "24:00".
								output.ValidUntilOffset = TimeSpan.FromHours(24);
							}
							else if (checkinType == LockerValidity.Infinite)
							{
								// Forever sets no ValidUntilOffset. A LockerValidity value not
								// matched here leaves ValidityFlag unset.
								output.ValidityFlag = ValidityFlag.Forever;
							}
						}
						else
						{
							output.ValidityFlag = ValidityFlag.Unchanged;
						}

						return output;
					}
				}
			}

			/// <summary>
			/// Unlike Access, this class sends the reader name with each unlock and can report its
			/// readers as relays.
			/// </summary>
			public class AdvancedAccess : BaseAccess
			{
				[Obsolete("Undocumented internal Pelnorex API")]
				private class ReaderGroup : BaseConfigurationItem
				{
					[JsonIgnore]
					public int Id { get { return GetParameter<int>("Group"); } set { SetParameter("Group", value); } }
					[JsonProperty(PropertyName = "ItemType")]
					public string Device { get; set; }
					[JsonIgnore]
					public string Direction { get { return GetParameter<string>("Direction"); } set { SetParameter("Direction", value); } }
				}

				public AdvancedAccess(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout, string address, string password, DeviceDataCarrierConfigurationDto transponderConfiguration, bool writeLockerInfo, bool verifyFingerprint, bool leadingZeros)
					: base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout, address, password, transponderConfiguration, writeLockerInfo, verifyFingerprint, leadingZeros)
				{
				}

				protected override string Application
				{
					get
					{
						return "Advanced-Access";
					}
				}

				public override void ActivateRelay(ActivateRelayCommand command)
				{
					// The relay named in the command is unlocked as a reader; if "relayName" is
					// absent, TryGetValue supplies the reader name.
					Unlock(null, command.TryGetValue<string>("relayName"));
				}

				/// <summary>
				/// A failure while reading relays does not propagate. It is logged and added as an
				/// error key, and the event is still sent. The caller waits for the send, and send
				/// errors are only logged.
				/// </summary>
				public override void ReadRelayInfo(ReadRelayInfoCommand command)
				{
					var eventDto = new ReadRelayInfoEventDto { CommandId = command.Id };

					try
					{
						eventDto.Relays = GetRelayInfos();
					}
					catch (Exception ex)
					{
						logger.Error("Error reading relay info!", ex);
						eventDto.AddError("errormessage.device.locker.not.used");
					}

					SendEventAsync(eventDto, errors => errors.ForEach(e => logger.Error(e.Message))).Wait();
				}

				/// <summary>
				/// Reads the reader-groups configuration. A missing or non-boolean EnableMultiDoor
				/// makes the cast throw, and a false value throws on purpose; either way
				/// ReadRelayInfo catches the exception. Each reader entry yields one RelayInfoDto
				/// named by its Device.
				/// </summary>
				private List<RelayInfoDto> GetRelayInfos()
				{
					var configuration = client.GetConfiguration("advanced-access_ReaderGroups");
					if (!(bool)configuration.Parameters["EnableMultiDoor"])
						throw new InvalidOperationException("Multi door support is disabled!");

					return ((JArray)configuration.Parameters["Readers"]).ToObject<List<ReaderGroup>>().Select(group => new RelayInfoDto { Name = group.Device }).ToList();
				}

				protected override void Unlock(string text, string readerName)
				{
					// As in Access, Reset runs first; here the readerName is passed through to the
					// device.
					Reset();

					client.Send(new UnlockRequest
					{
						DisplayText = text,
						ReaderName = readerName,
					}).WaitForSuccess();
				}
			}

			public partial class Time : G7, IBenefitDevice, IInitializingDevice
			{
				private CardIdentificationRequestDto identification;
				private int? selectedDuration;

				/// <summary>
				/// These settings are readonly, so they are fixed once the constructor has run; the
				/// nullable times may be left without a value.
				/// </summary>
				private readonly TimeSpan? preActiveTime;
				private readonly TimeSpan? postActiveTime;
				private readonly bool useOnlinePrice;
				private readonly bool verifyFingerprint;
				private readonly CultureInfo language;
				private readonly RegionInfo region;
			}
		}
	}
}
