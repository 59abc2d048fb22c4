/*
 * Handles the time device's card events and defines the data shapes sent to and from the server.
 * When the device asks whether a card may start, the handler posts a selection event. It turns the
 * server's answer, or its errors, into a response with authorization, rejection code and text, and
 * sends that back through client. When the device reports that an action started, a usage event is
 * posted only for a positive duration. useOnlinePrice switches both handlers between the plain
 * authorization path and the online price path, and the DTOs map the server's JSON names onto
 * whole-second durations and prices.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;
using NodaTime.Extensions;
using RestSharp;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.Manager.Resources;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace JallaBex.Device.Manager {
	public static partial class LORRIVEX {

		public static partial class DirectConnect {

			public abstract partial class Time : FL, IBenefitDevice, IInitializingDevice {

				/// <summary>
				/// Runs as an event handler. The response carries the request's Id, and it is sent
				/// once, after the server call or its error callback has finished.
				/// </summary>
				private async void LORRIVEXTime_CardIdentificationRequested(CardIdentificationRequest request) {
					var eventDto = CreateCardIdentificationEvent<CardIdentificationRequestDto>(request);
					logger.DebugFormat("Requested identification for card '{0}'", eventDto);
					CardIdentificationResponse result = new CardIdentificationResponse { RequestId = request.Id };
					eventDto.Duration = request.Duration;
					// Success callback. Without online price, the server's IsAuthorized passes
					// straight through. With online price, a priced answer is still sent as not
					// authorized, with rejection code 0xF1 and the formatted price as text. A
					// missing price gives code 0x01 and a not-found message.
					await SendEventAsync<CardIdentificationResponseDto>(eventDto, response => {
						result.IsAuthorized = response.IsAuthorized;
						if (!result.IsAuthorized) {
							result.RejectionCode = 0x01;
						} else if (useOnlinePrice) {
							if (response.Price.HasValue) {
								result.IsAuthorized = false;
								result.RejectionCode = 0xF1;
								result.Texts = FormatOnlinePrice(response.Price.Value);
							} else {
								result.IsAuthorized = false;
								result.RejectionCode = 0x01;
								result.Texts = Strings.ErrormessageProductVariantPriceNotFound;
							}
						}
					}, errors => {
						IEnumerable<string> messages = errors.Select(err => err.Message);
						messages.ForEach(message => logger.Error(message));
						if (IsHandledByEmergencyMode(errors)) {
							result.IsAuthorized = HandleEmergencyMode();
							if (!result.IsAuthorized) {
								result.Texts = Strings.ErrormessageDeviceManagerEmergencyModeFallback;
							}
						} else {
							result.IsAuthorized = false;
							result.Texts = string.Join(";", messages);
						}
						if (!result.IsAuthorized) {
							result.RejectionCode = 0x01;
						}
					});
					// Texts are sent as ';'-separated lines, so "a\r\nb" becomes "a;b;" and "a"
					// becomes "a;". A null or empty text is left as it is.
					if (!string.IsNullOrEmpty(result.Texts)) {
						if (result.Texts.Contains("\n")) {
							result.Texts = Regex.Replace(result.Texts, "\r?\n", ";");
						}
						if (!result.Texts.EndsWith(";")) {
							result.Texts += ";";
						}
					}
					client.Send(result);
				}

				private async void LORRIVEXTime_ActionStarted(ActionStartedNotification notification) {
					var eventDto = CreateCardIdentificationEvent<ActionStartedRequestDto>(notification);
					// A zero duration means the action did not start, so nothing is posted and
					// only a log entry is written. The log wording differs on the online price
					// path.
					if (notification.Duration > 0) {
						if (useOnlinePrice) {
							logger.DebugFormat("Price accepted for card '{0}'", eventDto);
						} else {
							logger.DebugFormat("Action started for card '{0}'", eventDto);
						}
						eventDto.Duration = notification.Duration;
						await SendEventAsync(eventDto, errors => errors.ForEach(e => logger.Error(e.Message)));
					} else {
						if (useOnlinePrice) {
							logger.DebugFormat("Price declined for card '{0}'", eventDto);
						} else {
							logger.WarnFormat("Error starting action for card '{0}'", eventDto);
						}
					}
				}

				/// <summary>
				/// Configuration entry that sets the device's "send price" option to true; the
				/// Time6100 and Time6800 protocol groups both include it.
				/// </summary>
				protected static ConfigurationItem CreateSendPrice() {
					return new ConfigurationItem {
						Name = "send price",
						MinValue = "",
						MaxValue = "",
						DefaultValue = "",
						ValueType = "BOOLEAN",
						Value = "true"
					};
				}

				/// <summary>
				/// Benefit (tariff) data read from the server. Durations travel as whole seconds in
				/// int fields, and the setters drop fractions, so 90.7 seconds is stored as 90.
				/// </summary>
				[DataContract]
				protected class BenefitResponseDto {

					[DataMember(Name = "baseCount")]
					private int baseDuration;

					public TimeSpan BaseDuration {
						get => TimeSpan.FromSeconds(baseDuration);
						set => baseDuration = (int)value.TotalSeconds;
					}

					[DataMember(Name = "baseAmount")]
					public decimal BasePrice { get; set; }

					[DataMember(Name = "intervals")]
					public int IntervalCount { get; set; }

					/// <summary>
					/// The JSON field "intervalCount" holds the seconds of one interval, while
					/// "intervals" holds the number of intervals.
					/// </summary>
					[DataMember(Name = "intervalCount")]
					private int intervalDuration;

					public TimeSpan IntervalDuration {
						get => TimeSpan.FromSeconds(intervalDuration);
						set => intervalDuration = (int)value.TotalSeconds;
					}

					[DataMember(Name = "intervalAmount")]
					public decimal IntervalPrice { get; set; }

					/// <summary>
					/// Not a data member, so the contract serializer neither reads nor writes it.
					/// </summary>
					public DateTime? LastModified { get; set; }

				}

				[JsonContract("FL_ActionStartedNotification")]
				public new class ActionStartedNotification : FL.ActionStartedNotification {

					/// <summary>
					/// These properties live in the notification's parameter store under the given
					/// keys and are kept out of its JSON body.
					/// </summary>
					[JsonIgnore]
					public ushort Duration {
						get => GetParameter<ushort>("ActionDuration");
						set => SetParameter("ActionDuration", value);
					}

					[JsonIgnore]
					public bool IsValidData {
						get => GetParameter<bool>("IsValidData");
						set => SetParameter("IsValidData", value);
					}

					[JsonIgnore]
					public decimal Price {
						get => GetParameter<decimal>("Price");
						set => SetParameter("Price", value);
					}

				}

				[DataContract]
				private class ActionStartedRequestDto : CardIdentificationEventDto {

					[DataMember(Name = "duration")]
					public int Duration { get; set; }

					/// <summary>
					/// Path the usage event is posted to.
					/// </summary>
					public override string Url => "/rest-api/device/lorrivex/time/usage";

				}

				public new class CardIdentificationRequest : FL.CardIdentificationRequest {

					[JsonIgnore]
					public ushort Duration {
						get => GetParameter<ushort>("Duration");
						set => SetParameter("Duration", value);
					}

					[JsonIgnore]
					public decimal Price {
						get => GetParameter<decimal>("Price");
						set => SetParameter("Price", value);
					}

					[JsonIgnore]
					public int VendorInformationValue {
						get => GetParameter<int>("VendorInformationValue");
						set => SetParameter("VendorInformationValue", value);
					}

				}

				[DataContract]
				private class CardIdentificationRequestDto : CardIdentificationEventDto {

					[DataMember(Name = "duration")]
					public int Duration { get; set; }

					public override string Url => "/rest-api/device/lorrivex/time/selection";

				}

				/// <summary>
				/// Server answer to a selection event. Price is null when the server returned none,
				/// which the online price path treats as a refusal.
				/// </summary>
				[DataContract]
				private class CardIdentificationResponseDto {

					[DataMember(Name = "isAuthorized")]
					public bool IsAuthorized { get; set; }

					[DataMember(Name = "price")]
					public decimal? Price { get; set; }

				}

			}

		}

	}

}
