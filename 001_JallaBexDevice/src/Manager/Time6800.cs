/*
 * Configures the 6800 time device and serves as the base for the two-bed variant. The protected
 * constructor sets showPrice to the opposite of useOnlinePrice, so local prices are shown only
 * when prices are not fetched online. The public constructor adds the connection request for a
 * single address and port. UpdateBenefits fetches the benefit and builds a Communication group
 * with the send price and GetOnlinePrice flags plus an Application group from CreateApplication,
 * then passes the tree to Configure. CreateApplication is the overridable point that decides how
 * many bed groups, each with its own steps, follow the standard rate.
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
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;

namespace JallaBex.Device.Manager {
	public static partial class LORRIVEX {

		public static partial class DirectConnect {

			public class Time6800 : Time {

				/// <summary>
				/// Sets up no connection request; callers that need one, such as the public
				/// constructor, add it themselves.
				/// </summary>
				protected Time6800(IDeviceManagerService deviceManagerService,
								ISettingsService settingsService,
								EventBroker eventBroker,
								long id,
								string name,
								TimeSpan? preActiveTime,
								TimeSpan? postActiveTime,
								int requestTimeout,
								bool useOnlinePrice)
					: base(deviceManagerService, settingsService, eventBroker, id, name, preActiveTime, postActiveTime, requestTimeout, useOnlinePrice, !useOnlinePrice) { }

				public Time6800(IDeviceManagerService deviceManagerService,
								ISettingsService settingsService,
								EventBroker eventBroker,
								long id,
								string name,
								TimeSpan? preActiveTime,
								TimeSpan? postActiveTime,
								int requestTimeout,
								string address,
								uint port,
								bool useOnlinePrice)
					: this(deviceManagerService, settingsService, eventBroker, id, name, preActiveTime, postActiveTime, requestTimeout, useOnlinePrice) {

					// Runs after the protected constructor, so the base has already been set up
					// when the request is built from UniqueDeviceId.
					OpenRequest = CreateOpenRequest(UniqueDeviceId, address, port);
				}

				/// <summary>
				/// A configuration error that reports a missing GetOnlinePrice value is rethrown
				/// with a message pointing at device firmware older than 2.9.0, keeping the
				/// original validation errors. Any other ConfigurationException propagates as it
				/// is.
				/// </summary>
				public override bool UpdateBenefits(Command command) {
					BenefitResponseDto benefit = GetBenefit(command.LastModified);
					try {
						return Configure(new ConfigurationItem {
							Name = "Configuration",
							IsGroup = true,
							SubItems = new List<ConfigurationItem> {
								new ConfigurationItem {
									Name = "Communication",
									IsGroup = true,
									SubItems = new List<ConfigurationItem> {
										CreateProtocol(useOnlinePrice)
									}
								},
								new ConfigurationItem {
									Name = "Application",
									IsGroup = true,
									SubItems = CreateApplication(benefit)
								}
							}
						});
					} catch (ConfigurationException ex) {
						if (ex.HasError("Configuration/Communication/Protocol/GetOnlinePrice", ValidationErrorType.MissingValue)) {
							throw new ConfigurationException("Error updating configuration, most likely because the firmware of the device was too old. Please verify that firmware version is >= 2.9.0", ex.ValidationErrors);
						} else {
							throw ex;
						}
					}
				}

				/// <summary>
				/// One standard rate followed by a single bed group named "Sunbed 1"; subclasses
				/// override this to add beds.
				/// </summary>
				protected virtual List<ConfigurationItem> CreateApplication(BenefitResponseDto benefit) {
					return new List<ConfigurationItem> {
						CreateStandardRate(benefit, showPrice),
						CreateDevice("Sunbed 1", benefit)
					};
				}

				/// <summary>
				/// GetOnlinePrice is sent as a TEXT item holding "true" or "false", not as a
				/// BOOLEAN item.
				/// </summary>
				protected ConfigurationItem CreateProtocol(bool useOnlinePrice) {
					return new ConfigurationItem {
						Name = "Protocol",
						IsGroup = true,
						SubItems = new List<ConfigurationItem> {
							CreateSendPrice(),
							new ConfigurationItem {
								Name = "GetOnlinePrice",
								MinLength = 0,
								MaxLength = 0,
								DefaultValue = "",
								ValueType = "TEXT",
								Value = useOnlinePrice.ToString().ToLowerInvariant(),
								IsReadOnly = false,
								IsGroup = false
							}
						}
					};
				}

				/// <summary>
				/// Unlike the 6100, both prices sit in a nested "Basic price" group and use "0.0#"
				/// in the current culture: 12 becomes "12.0", 12.5 stays "12.5" and 12.345 becomes
				/// "12.35". The show-price flag is a lower-case TEXT value.
				/// </summary>
				protected static ConfigurationItem CreateStandardRate(BenefitResponseDto benefit, bool showPrice) {
					return new ConfigurationItem {
						Name = "Standard rate",
						IsGroup = true,
						SubItems = new List<ConfigurationItem> {
							new ConfigurationItem {
								Name = "Basic price",
								IsGroup = true,
								SubItems = new List<ConfigurationItem> {
									new ConfigurationItem {
										Name = "price for the first step",
										MinValue = "",
										MaxValue = "",
										DefaultValue = "",
										ValueType = "DECIMAL",
										Value = string.Format("{0:0.0#}", benefit.BasePrice),
										IsReadOnly = false,
										IsGroup = false
									},
									new ConfigurationItem {
										Name = "price for the next step",
										MinValue = "",
										MaxValue = "",
										DefaultValue = "",
										ValueType = "DECIMAL",
										Value = string.Format("{0:0.0#}", benefit.IntervalPrice),
										IsReadOnly = false,
										IsGroup = false
									}
								}
							},
							new ConfigurationItem {
								Name = "Show price enabled",
								MinLength = 0,
								MaxLength = 0,
								DefaultValue = "",
								ValueType = "TEXT",
								Value = showPrice.ToString().ToLowerInvariant(),
								IsReadOnly = false,
								IsGroup = false
							}
						}
					};
				}

				/// <summary>
				/// Wraps the step settings in a group named after the bed, so several beds can
				/// share the same benefit values.
				/// </summary>
				protected ConfigurationItem CreateDevice(string deviceName, BenefitResponseDto benefit) {
					return new ConfigurationItem {
						Name = deviceName,
						IsGroup = true,
						SubItems = new List<ConfigurationItem> {
							CreateSteps(benefit)
						}
					};
				}

				/// <summary>
				/// Same layout as the 6100 steps, but every value is cast to uint and may range up
				/// to uint.MaxValue. Here the base step must be at least 1 second, while the time
				/// between steps may be 0.
				/// </summary>
				protected ConfigurationItem CreateSteps(BenefitResponseDto benefit) {
					ConfigurationItem steps = new ConfigurationItem {
						Name = "Steps",
						IsGroup = true,
						SubItems = new List<ConfigurationItem> {
							new ConfigurationItem {
								Name = "Active time for base step",
								MinValue = "1",
								MaxValue = Convert.ToString(uint.MaxValue),
								DefaultValue = "",
								ValueType = "UINTEGER",
								Value = Convert.ToString((uint) benefit.BaseDuration.TotalSeconds),
								IsReadOnly = false,
								IsGroup = false
							},
							new ConfigurationItem {
								Name = "Number of steps",
								MinValue = "0",
								MaxValue = Convert.ToString(uint.MaxValue),
								DefaultValue = "",
								ValueType = "UINTEGER",
								Value = Convert.ToString((uint) benefit.IntervalCount),
								IsReadOnly = false,
								IsGroup = false
							},
							new ConfigurationItem {
								Name = "Time between to steps",
								MinValue = "0",
								MaxValue = Convert.ToString(uint.MaxValue),
								DefaultValue = "",
								ValueType = "UINTEGER",
								Value = Convert.ToString((uint) benefit.IntervalDuration.TotalSeconds),
								IsReadOnly = false,
								IsGroup = false
							}
						}
					};
					// Index 1 insertions, post first and then pre, give the order base step,
					// pre-active, post-active, number of steps, time between steps.
					if (postActiveTime != null) {
						steps.SubItems.Insert(1, new ConfigurationItem {
							Name = "Post-Active time",
							MinValue = "0",
							MaxValue = Convert.ToString(uint.MaxValue),
							DefaultValue = "",
							ValueType = "UINTEGER",
							Value = Convert.ToString((uint) postActiveTime.Value.TotalSeconds),
							IsReadOnly = false,
							IsGroup = false
						});
					}

					if (preActiveTime != null) {
						steps.SubItems.Insert(1, new ConfigurationItem {
							Name = "Pre-Active time",
							MinValue = "0",
							MaxValue = Convert.ToString(uint.MaxValue),
							DefaultValue = "",
							ValueType = "UINTEGER",
							Value = Convert.ToString((uint) preActiveTime.Value.TotalSeconds),
							IsReadOnly = false,
							IsGroup = false
						});
					}
					return steps;
				}
			}

		}

	}

}
