/*
 * Drives a card-reader locker writer that holds a single locker record per card. On card
 * detection, it works out locker states from the raw segment and sends an identification event. It
 * waits for the reply, then signals the result, unless locker writing is enabled. The write and
 * reset commands check that the expected card is on the reader, set the record's validity or
 * expiration and write the record back through the base overload for its carrier type. Success and
 * failure are shown as LED and beep output, either with one combined call or with separate legacy
 * requests, depending on the client version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using log4net;

using Newtonsoft.Json;

using JallaBex.Device.API;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Support;
using JallaBex.Resources;

using static JallaBex.Device.Manager.LORRIVEX.DirectConnect.DC;

namespace JallaBex.Device.Manager {
	public static partial class LORRIVEX {
		public static partial class DirectConnect {
			public partial class Writer : CR, ILockerInfoDevice {
				public void WriteLockerInfo(LockerInfoCommand command) {
					// A configured segment with WriteLockerValidity off makes the command return
					// silently, with no signal. Without any segment configuration the command
					// still runs and uses the six-hour default.
					if ( lockerSegmentConfiguration != null && !lockerSegmentConfiguration.WriteLockerValidity ) {
						if ( logger.IsVerboseEnabled() ) {
							logger.Warn("Locker checkin disabled!");
						}
						return;
					}

					try {
						ValidateCard(command.CardNumber);

						BaseLockerInfo lockerInfo = GetLockerInfo();
						if ( lockerSegmentConfiguration != null ) {
							// Uses the same validity rules as the networked writer. OffsetCheckin
							// gives now to now plus the offset, DayOfCheckin gives the current
							// day's bounds, and Infinite gives the full DateTime range.
							LockerValidity validity = lockerSegmentConfiguration.LockerValidity.Value;
							if ( validity == LockerValidity.OffsetCheckin ) {
								lockerInfo.SetValidity(Now, Now.Add(lockerSegmentConfiguration.LockerValidityCheckinOffset.Value));
							} else if ( validity == LockerValidity.DayOfCheckin ) {
								lockerInfo.SetValidity(StartOfDay, EndOfDay);
							} else if ( validity == LockerValidity.Infinite ) {
								lockerInfo.SetValidity(DateTime.MinValue, DateTime.MaxValue);
							}
						} else {
							// With no configuration only ExpirationDate is set, for example 10:00
							// becomes 16:00.
							lockerInfo.ExpirationDate = Now.AddHours(6);
						}

						WriteLockerInfo(lockerInfo);
						SignalSuccess();
					} catch ( Exception ex ) {
						logger.Error("Error writing locker info!", ex);
						SignalFailure();
					}
				}

				/// <summary>
				/// Clearing sets the expiration to now, so the locker expires at once. The
				/// exception is Infinite validity, which is set back to DateTime.MaxValue.
				/// </summary>
				public void ResetLockerInfo(LockerInfoCommand command) {
					if ( lockerSegmentConfiguration != null && !lockerSegmentConfiguration.WriteLockerValidity ) {
						if ( logger.IsVerboseEnabled() ) {
							logger.Warn("Locker checkin disabled!");
						}
						return;
					}

					try {
						ValidateCard(command.CardNumber);

						BaseLockerInfo lockerInfo = GetLockerInfo();
						if ( lockerSegmentConfiguration != null ) {
							// An Infinite configuration writes DateTime.MaxValue. Every other
							// kind, and no configuration at all, expires the locker at Now.
							if ( lockerSegmentConfiguration.LockerValidity.Value == LockerValidity.Infinite ) {
								lockerInfo.ExpirationDate = DateTime.MaxValue;
							} else {
								lockerInfo.ExpirationDate = Now;
							}
						} else {
							lockerInfo.ExpirationDate = Now;
						}

						WriteLockerInfo(lockerInfo);
						SignalSuccess();
					} catch ( Exception ex ) {
						logger.Error("Error clearing locker info!", ex);
						SignalFailure();
					}
				}

				/// <summary>
				/// Returns an empty map unless the configured segment has PreventCheckoutWhenLocked
				/// set. Otherwise the map holds one entry keyed by the segment Id. The entry is
				/// Closed if either locker is in use and Open if neither is. It is null when the
				/// segment is missing, of an unsupported carrier or segment type, or fails its CRC
				/// or certificate check, and each of those failures is logged.
				/// </summary>
				private Dictionary<long, LockerState?> GetLockerStates(byte[] lockerSegment, string cardNumber) {
					var result = new Dictionary<long, LockerState?>();

					DeviceDataCarrierSegmentDto segment = lockerSegmentConfiguration;
					if ( segment != null && segment.PreventCheckoutWhenLocked ) {
						try {
							if ( lockerSegment == null ) {
								throw new Exception("Locker segment not found!");
							}

							if ( segment.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex ) {
								BaseLockerInfo segmentInfo;
								if ( dataCarrierType == DeviceDataCarrierType.Legic ) {
									segmentInfo = LegicLockerInfo.FromByteArray(lockerSegment);
								} else if ( dataCarrierType == DeviceDataCarrierType.ISO15693 ) {
									segmentInfo = ISOLockerInfo.FromByteArray(lockerSegment, cardNumber);
								} else if ( dataCarrierType == DeviceDataCarrierType.MifareClassic ) {
									segmentInfo = MifareLockerInfo.FromByteArray(lockerSegment, cardNumber);
								} else {
									throw new InvalidOperationException("Unsupported data carrier type!");
								}

								if ( segmentInfo.HasInvalidCRC ) {
									throw new Exception("Checksum is invalid!");
								} else if ( segmentInfo.SegmentCertificateEnabled && !segmentInfo.SegmentCertificateIsValid ) {
									throw new Exception("Certificate is invalid!");
								}

								result.Add(segment.Id, segmentInfo.LockerOneInUse || segmentInfo.LockerTwoInUse ? LockerState.Closed : LockerState.Open);
							} else {
								throw new InvalidOperationException("Unsupported segment type!");
							}
						} catch ( Exception ex ) {
							logger.Error($"Error reading locker segment (id={segment.Id})", ex);
							result.Add(segment.Id, null);
						}
					}

					return result;
				}


				private bool PrepareReadLockerInfoEventDto(ReadLockerInfoEventDto result, BaseLockerInfo lockerInfo) {
					try {
						// A wrong or missing card becomes the exception's error code on the DTO
						// instead of propagating.
						ValidateCard(result.CardNumber);
					} catch ( JallaBex.API.ErrorResponseException ex ) {
						result.AddError(ex.Code);
						return false;
					}

					if ( lockerInfo == null ) {
						result.AddError("errormessage.device.invalid.locker.info");
						return false;
					}

					// The battery warning is copied to the DTO and then cleared on the record. The
					// cleared value only reaches the card if the record is written later.
					if ( lockerInfo.BatteryStatus != 0 ) {
						result.BatteryWarningForLockerNumber = lockerInfo.BatteryStatus;
						lockerInfo.BatteryStatus = 0;
					}

					var segments = new List<LockerInfoSegmentDto>();
					// Each locker in use with a nonzero number gives one segment entry. Both
					// entries share the configured name when there is one, otherwise they are
					// named "1" and "2", and both share the record's ExpirationDate.
					if ( lockerInfo.LockerOneInUse && lockerInfo.LockerOneNumber != 0 ) {
						segments.Add(new LockerInfoSegmentDto {
							Name = lockerSegmentConfiguration?.Name ?? "1",
							LockerNumber = lockerInfo.LockerOneNumber,
							LockerState = LockerState.Closed,
							LockerValidity = lockerSegmentConfiguration?.LockerValidity,
							ExpirationDate = lockerInfo.ExpirationDate
						});
					}
					if ( lockerInfo.LockerTwoInUse && lockerInfo.LockerTwoNumber != 0 ) {
						segments.Add(new LockerInfoSegmentDto {
							Name = lockerSegmentConfiguration?.Name ?? "2",
							LockerNumber = lockerInfo.LockerTwoNumber,
							LockerState = LockerState.Closed,
							LockerValidity = lockerSegmentConfiguration?.LockerValidity,
							ExpirationDate = lockerInfo.ExpirationDate
						});
					}
					if ( !segments.Any() ) {
						result.AddError("errormessage.device.locker.not.used");
						return false;
					}
					result.LockerSegments = segments;

					return true;
				}


				/// <summary>
				/// The model is parsed case-insensitively into LORRIVEXDeviceType, and an unknown
				/// model throws. A serial number takes precedence over a port. The port number is
				/// read after the first three characters, so a name such as "COM7" gives 7, and a
				/// value above 255 fails byte.Parse.
				/// </summary>
				private static BaseDeviceClientRequest CreateOpenRequest(string uniqueDeviceId, string model, string portName, string serialNumber, bool autoPolling) {
					var request = new AddCardReaderDeviceRequest {
						UniqueDeviceId = uniqueDeviceId,
						DeviceType = (LORRIVEXDeviceType)Enum.Parse(typeof(LORRIVEXDeviceType), model, ignoreCase: true),
						AutoScan = autoPolling,
					};
					if ( !string.IsNullOrEmpty(serialNumber) ) {
						request.SerialNumber = serialNumber;
					} else if ( !string.IsNullOrEmpty(portName) ) {
						request.ComPort = byte.Parse(portName.Substring(3));
					}
					return request;
				}

				private void SignalSuccess() {
					// System.Version compares each component numerically, so 2.1.10 counts as
					// newer than 2.1.6. Newer clients take a single SetOutputs call whose three
					// values match the legacy branch's beep, green and red durations in
					// milliseconds.
					if ( client.Version >= new Version("2.1.6") ) {
						if ( shouldBeep ) {
							SetOutputs(100, 500, 0);
						} else {
							SetOutputs(0, 500, 0);
						}
					} else {
						this.SendSignal<SetGreenLEDOnWithDurationRequest>(500);
						if ( shouldBeep ) {
							this.SendSignal<SetBeepOnWithDurationRequest>(100);
						}
					}
				}

				private void SignalFailure() {
					// Failure mirrors success with a 2.5-second red light and a 500 ms beep when
					// beeping is enabled.
					if ( client.Version >= new Version("2.1.6") ) {
						if ( shouldBeep ) {
							SetOutputs(500, 0, 2500);
						} else {
							SetOutputs(0, 0, 2500);
						}
					} else {
						this.SendSignal<SetRedLEDOnWithDurationRequest>(2500);
						if ( shouldBeep ) {
							this.SendSignal<SetBeepOnWithDurationRequest>(500);
						}
					}
				}

				/// <summary>
				/// Picks the base overload by runtime type. Any other record type is not written.
				/// </summary>
				private void WriteLockerInfo(BaseLockerInfo lockerInfo) {
					if ( lockerInfo is LegicLockerInfo ) {
						base.WriteLockerInfo(lockerInfo as LegicLockerInfo);
					} else if ( lockerInfo is ISOLockerInfo ) {
						base.WriteLockerInfo(lockerInfo as ISOLockerInfo);
					} else if ( lockerInfo is MifareLockerInfo ) {
						base.WriteLockerInfo(lockerInfo as MifareLockerInfo);
					}
				}

				/// <summary>
				/// The ErrorResponseException codes thrown here are what
				/// PrepareReadLockerInfoEventDto copies onto the DTO.
				/// </summary>
				private void ValidateCard(string expectedNumber) {
					string cardNumber = GetCardUniqueNumber();
					if ( string.IsNullOrEmpty(cardNumber) ) {
						throw new JallaBex.API.ErrorResponseException("No card on reader!", "errormessage.device.invalid.card.number");
					}
					if ( cardNumber != expectedNumber ) {
						throw new JallaBex.API.ErrorResponseException("Wrong card on reader!", "errormessage.device.invalid.card.number");
					}
				}


				private void LORRIVEXWriter_CardDetected(CardDetectedNotification e) {
					try {
						// Falls back to asking the reader when the notification carries no card
						// number.
						string cardNumber = string.IsNullOrEmpty(e.CardUniqueNumber) ? GetCardUniqueNumber() : e.CardUniqueNumber;
						OnCardNumberDetected(cardNumber, GetLockerStates(e.LockerSegment, cardNumber));
					} catch ( Exception ex ) {
						logger.Error("Error detecting card!", ex);
						SignalFailure();
					}
				}

				private void OnCardNumberDetected(string number, Dictionary<long, LockerState?> lockerStates) {
					logger.DebugFormat("Card detected: '{0}'", number);

					var isAuthorized = false;
					// Blocks until the server answers. A success reply authorizes the card. On
					// errors, the card is authorized only if emergency mode covers those errors
					// and HandleEmergencyMode returns true.
					SendEventAsync(new CardIdentificationRequestDto {
						CardInformation = number,
						CardType = CardType.Number,
						LockerStates = lockerStates
					}, response => {
						isAuthorized = true;
					}, errors => {
						isAuthorized = IsHandledByEmergencyMode(errors) ? HandleEmergencyMode() : false;

						errors.ForEach(e => logger.Error(e.Message));
					}).Wait();

					// When locker writing is enabled, this handler gives no signal either way.
					if ( !writeLockerInfo ) {
						if ( isAuthorized ) {
							SignalSuccess();
						} else {
							SignalFailure();
						}
					}
				}

				/// <summary>
				/// Differs from its base only by the endpoint path returned from Url.
				/// </summary>
				[DataContract]
				private class CardIdentificationRequestDto : CardIdentificationEventDto {
					public override string Url { get { return "/rest-api/device/lorrivex/writer/identification"; } }
				}

				/// <summary>
				/// Differs from LockerInfoEventDto only by its Url override, which sets where the
				/// read result is sent.
				/// </summary>
				[DataContract]
				private class ReadLockerInfoEventDto : LockerInfoEventDto {
					public override string Url { get { return "/rest-api/device/lorrivex/writer/lockerinfo"; } }
				}
			}
		}
	}
}
