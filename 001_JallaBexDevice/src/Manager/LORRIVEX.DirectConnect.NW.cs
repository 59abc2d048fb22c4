/*
 * Runs a networked locker writer. At construction it builds the open request from address, port
 * and site key. At start it pushes an auto-read configuration for the Pelnorex locker segments. It
 * listens only for card-detected notifications carrying its own device id. Locker commands first
 * read every locker segment from the card. Write and reset then check that the expected card is on
 * the reader, change validity on the matching segments and write the whole list back. Each command
 * ends with a success or failure signal on the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;

using Newtonsoft.Json;

using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Support;
using JallaBex.Exceptions;

using static JallaBex.Device.Manager.LORRIVEX.DirectConnect.DC;

namespace JallaBex.Device.Manager {
	public static partial class LORRIVEX {
		public static partial class DirectConnect {
			public partial class NetWriter : NW, IInitializingDevice, ILockerInfoDevice {
				private readonly bool shouldBeep;
				private readonly bool writeLockerInfo;
				private readonly bool leadingZeros;
				private readonly DeviceDataCarrierConfigurationDto transponderConfiguration;

				public NetWriter(IDeviceManagerService deviceManagerService, ISettingsService settingsService, JallaBex.Events.EventBroker eventBroker, long id,
						string name, int requestTimeout,
						string address, uint port, string siteKey,
						bool shouldBeep, DeviceDataCarrierConfigurationDto transponderConfiguration, bool writeLockerInfo, bool leadingZeros)
						: base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout) {

					this.shouldBeep = shouldBeep;
					this.leadingZeros = leadingZeros;
					this.writeLockerInfo = writeLockerInfo;
					this.transponderConfiguration = transponderConfiguration;

					// Built once here from UniqueDeviceId, so the request already exists before
					// the device is opened.
					OpenRequest = CreateOpenRequest(UniqueDeviceId, address, port, siteKey);
				}


				protected override void RegisterReceiver(string uniqueDeviceId) {
					base.RegisterReceiver(uniqueDeviceId);

					// The base registration runs first. The filter drops notifications raised for
					// other devices that share the same broker.
					RegisterReceiver<CardDetectedNotification>(LORRIVEXNetWriter_CardDetected, e => e.UniqueDeviceId == uniqueDeviceId);
				}


				public bool Initialize(Command command) {
					// Only segments of type LockerSegmentPelnorex are auto-read. With no
					// configuration or no such segment, setup reports success without configuring
					// anything.
					List<DeviceDataCarrierSegmentDto> autoReadSegments = transponderConfiguration?.Segments?.Where(segment => segment.Type == DeviceDataCarrierSegmentType.LockerSegmentPelnorex).ToList();
					if ( autoReadSegments == null || !autoReadSegments.Any() ) {
						if ( logger.IsVerboseEnabled() ) {
							logger.Warn("No locker segments found!");
						}

						return true;
					}

					var crcCreationEnabled = false;
					// C# evaluates arguments left to right, so the out call assigns
					// crcCreationEnabled before it is passed as the second argument.
					ConfigurationItem configuration = CreateConfiguration(CreateAutoReadSegments(autoReadSegments, out crcCreationEnabled), crcCreationEnabled);
					return Configure(configuration);
				}


				public void ReadLockerInfo(LockerInfoCommand command) {
					var dto = new ReadLockerInfoEventDto {
						CommandId = command.Id,
						CardNumber = command.CardNumber
					};

					// A failing read is logged and turns into a null list, and the null list is
					// passed on to the preparation step.
					List<NetWriterLockerInfo> lockerSegments = Try.Of(() => GetLockerSegments())
															.Handle<Exception>(ex => logger.Error("Error reading locker info!", ex))
															.Get(default(List<NetWriterLockerInfo>));

					bool isSuccess = PrepareReadLockerInfoEventDto(dto, lockerSegments);
					// Waits for the server reply. Any returned error clears isSuccess, so the
					// device signals failure even when preparation succeeded.
					SendEventAsync(dto, errors => {
						errors.ForEach(e => logger.Error(e.Message));
						isSuccess = false;
					}).Wait();

					if ( !isSuccess ) {
						SignalFailure();
						return;
					}

					// The card is written back only when at least one segment is marked dirty.
					// TryGet yields false if that write throws.
					if ( lockerSegments != null && lockerSegments.Any(segment => segment.IsDirty) ) {
						isSuccess = Try.Of(() => WriteLockerInfo(lockerSegments)).Handle<Exception>(ex => logger.Error("Error writing locker info!", ex)).TryGet(out _);
					}

					if ( isSuccess ) {
						SignalSuccess();
					} else {
						SignalFailure();
					}
				}

				public void WriteLockerInfo(LockerInfoCommand command) {
					try {
						// Every exception from this point on, including a wrong card or a missing
						// segment, ends in the catch and a failure signal.
						ValidateCard(command.CardNumber);

						List<NetWriterLockerInfo> lockerSegments = GetLockerSegments();
						if ( lockerSegments.Count == 0 ) {
							throw new Exception("No locker segment found!");
						}

						// Each segment flagged WriteLockerValidity must map through its
						// "SegmentId" setting to exactly one locker segment. If none matches, the
						// code throws. If several match, SingleOrDefault throws.
						List<DeviceDataCarrierSegmentDto> segmentConfigurations = transponderConfiguration?.Segments?.Where(config => config.WriteLockerValidity).ToList();
						if ( segmentConfigurations != null && segmentConfigurations.Any() ) {
							foreach ( DeviceDataCarrierSegmentDto segmentConfiguration in segmentConfigurations ) {
								uint segmentId = segmentConfiguration.Configurations.GetValue<uint>("SegmentId");
								NetWriterLockerInfo lockerInfo = lockerSegments.SingleOrDefault(s => s.SegmentId == segmentId);
								if ( lockerInfo == null ) {
									throw new Exception($"Locker segment not found! (id={segmentId})");
								}

								// With OffsetCheckin and a 2-hour offset at 14:00, validity runs
								// from 14:00 to 16:00. Any validity kind not listed leaves the
								// segment unchanged.
								LockerValidity validity = segmentConfiguration.LockerValidity.Value;
								if ( validity == LockerValidity.OffsetCheckin ) {
									lockerInfo.SetValidity(Now, Now.Add(segmentConfiguration.LockerValidityCheckinOffset.Value));
								} else if ( validity == LockerValidity.DayOfCheckin ) {
									lockerInfo.SetValidity(StartOfDay, EndOfDay);
								} else if ( validity == LockerValidity.Infinite ) {
									lockerInfo.SetValidity(DateTime.MinValue, DateTime.MaxValue);
								}
							}
						} else {
							// With no validity configuration, the first unlocked segment gets six
							// hours, for example 09:00 to 15:00. First throws when every segment
							// is locked.
							NetWriterLockerInfo lockerInfo = lockerSegments.First(segment => !segment.IsLocked);
							lockerInfo.SetValidity(Now, Now.AddHours(6));
						}

						// Writes the whole list, including segments that were not touched.
						WriteLockerInfo(lockerSegments);
						SignalSuccess();
					} catch ( Exception ex ) {
						logger.Error("Error writing locker info!", ex);
						SignalFailure();
					}
				}

				public void ResetLockerInfo(LockerInfoCommand command) {
					try {
						ValidateCard(command.CardNumber);

						List<NetWriterLockerInfo> lockerSegments = GetLockerSegments();
						if ( lockerSegments.Count == 0 ) {
							throw new Exception("No locker segment found!");
						}

						List<DeviceDataCarrierSegmentDto> segmentConfigurations = transponderConfiguration?.Segments?.Where(config => config.WriteLockerValidity).ToList();
						if ( segmentConfigurations != null && segmentConfigurations.Any() ) {
							foreach ( DeviceDataCarrierSegmentDto segmentConfiguration in segmentConfigurations ) {
								uint segmentId = segmentConfiguration.Configurations.GetValue<uint>("SegmentId");
								NetWriterLockerInfo lockerInfo = lockerSegments.SingleOrDefault(s => s.SegmentId == segmentId);
								if ( lockerInfo == null ) {
									throw new Exception($"Locker segment not found! (id={segmentId})");
								}

								LockerValidity? validity = segmentConfiguration.LockerValidity;
								// Same rule as the single-segment reader: Infinite is reset to
								// MaxValue, anything else expires now.
								if ( validity.Value == LockerValidity.Infinite ) {
									lockerInfo.ValidTo = DateTime.MaxValue;
								} else {
									lockerInfo.ValidTo = Now;
								}
							}
						} else {
							// With no configuration, this picks the most recently used segment
							// that was locked. If none was, it falls back to the one with the
							// latest ValidFrom. Setting ValidTo to Now ends that segment's
							// validity immediately.
							NetWriterLockerInfo lockerInfo = lockerSegments.Where(segment => segment.WasLocked).OrderByDescending(segment => segment.LastUse).FirstOrDefault();
							if ( lockerInfo == null ) {
								lockerInfo = lockerSegments.OrderByDescending(segment => segment.ValidFrom).First();
							}
							lockerInfo.ValidTo = Now;
						}

						WriteLockerInfo(lockerSegments);
						SignalSuccess();
					} catch ( Exception ex ) {
						logger.Error("Error clearing locker info!", ex);
						SignalFailure();
					}
				}
			}
		}
	}
}
