/*
 * Configures the 6100 time device from the server's tariff. The public constructor turns online
 * price off and passes showPrice through. The protected constructor builds the connection request
 * from the address and port and keeps the region, whose ISO currency symbol becomes the device's
 * currency. UpdateBenefits fetches the benefit for the command's LastModified and builds a
 * Configuration tree in two groups: Communication holds the protocol settings, and Application
 * holds the general, standard rate and step settings. The whole tree goes to Configure in one
 * call, and its result is returned.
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
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;

namespace JallaBex.Device.Manager {
	public static partial class LORRIVEX {

		public static partial class DirectConnect {

			public class Time6100 : Time {
				protected readonly CultureInfo language;
				/// <summary>
				/// Read only by UpdateBenefits, which sends its ISO currency symbol as the Currency
				/// item.
				/// </summary>
				protected readonly RegionInfo region;

				public Time6100(IDeviceManagerService deviceManagerService,
								ISettingsService settingsService,
								EventBroker eventBroker,
								long id,
								string name,
								CultureInfo language,
								RegionInfo region,
								TimeSpan? preActiveTime,
								TimeSpan? postActiveTime,
								int requestTimeout,
								string address,
								uint port,
								bool showPrice)
					: this(deviceManagerService, settingsService, eventBroker, id, name, language, region, preActiveTime, postActiveTime, requestTimeout, address, port, false, showPrice) { }

				protected Time6100(IDeviceManagerService deviceManagerService,
								ISettingsService settingsService,
								EventBroker eventBroker,
								long id,
								string name,
								CultureInfo language,
								RegionInfo region,
								TimeSpan? preActiveTime,
								TimeSpan? postActiveTime,
								int requestTimeout,
								string address,
								uint port,
								bool useOnlinePrice,
								bool showPrice)
					: base(deviceManagerService, settingsService, eventBroker, id, name, preActiveTime, postActiveTime, requestTimeout, useOnlinePrice, showPrice) {

					// The connection request targets the given address and port under this
					// device's UniqueDeviceId.
					OpenRequest = CreateOpenRequest(UniqueDeviceId, address, port);
					this.language = language;
					this.region = region;
				}

				/// <summary>
				/// The benefit is fetched before the tree is built, because the rate and step items
				/// copy its prices and durations. Configure's result is the method's result.
				/// </summary>
				public override bool UpdateBenefits(Command command) {
					BenefitResponseDto benefit = GetBenefit(command.LastModified);
					return Configure(new ConfigurationItem {
						Name = "Configuration",
						IsGroup = true,
						SubItems = new List<ConfigurationItem> {
							new ConfigurationItem {
								Name = "Communication",
								IsGroup = true,
								SubItems = new List<ConfigurationItem> {
									CreateProtocol()
								}
							},
							new ConfigurationItem {
								Name = "Application",
								IsGroup = true,
								SubItems = new List<ConfigurationItem> {
									CreateGeneral(region),
									CreateStandardRate(benefit, showPrice),
									CreateSteps(benefit)
								}
							}
						}
					});
				}

				private static ConfigurationItem CreateProtocol() {
					return new ConfigurationItem {
						Name = "Protocol",
						IsGroup = true,
						SubItems = new List<ConfigurationItem> {
							CreateSendPrice()
						}
					};
				}

				/// <summary>
				/// Currency is a single TEXT item holding the region's ISO currency symbol, for
				/// example "EUR" for a euro region.
				/// </summary>
				private static ConfigurationItem CreateGeneral(RegionInfo regionInfo) {
					return new ConfigurationItem {
						Name = "General",
						IsGroup = true,
						SubItems = new List<ConfigurationItem> {
							new ConfigurationItem {
								Name = "Currency",
								MinLength = 0,
								MaxLength = 0,
								DefaultValue = "",
								ValueType = "TEXT",
								Value = regionInfo.ISOCurrencySymbol,
								IsReadOnly = false,
								IsGroup = false
							}
						}
					};
				}

				/// <summary>
				/// Prices are written with two decimals in the current culture, so 12.5 becomes
				/// "12.50". Show_Price is a BOOLEAN item holding "true" or "false" in lower case.
				/// </summary>
				private static ConfigurationItem CreateStandardRate(BenefitResponseDto benefit, bool showPrice) {
					return new ConfigurationItem {
						Name = "Standard rate",
						IsGroup = true,
						SubItems = new List<ConfigurationItem> {
							new ConfigurationItem {
								Name = "price for the first step",
								MinValue = "",
								MaxValue = "",
								DefaultValue = "",
								ValueType = "DECIMAL",
								Value = string.Format("{0:0.00}", benefit.BasePrice),
								IsReadOnly = false,
								IsGroup = false
							},
							new ConfigurationItem {
								Name = "price for the next step",
								MinValue = "",
								MaxValue = "",
								DefaultValue = "",
								ValueType = "DECIMAL",
								Value = string.Format("{0:0.00}", benefit.IntervalPrice),
								IsReadOnly = false,
								IsGroup = false
							},
							new ConfigurationItem {
								Name = "Show_Price",
								MinValue = "",
								MaxValue = "",
								DefaultValue = "",
								ValueType = "BOOLEAN",
								Value = showPrice.ToString().ToLowerInvariant(),
								IsReadOnly = false,
								IsGroup = false
							}
						}
					};
				}

				/// <summary>
				/// Step durations are sent as whole seconds cast to ushort and the number of steps
				/// is cast to byte, each matching its MaxValue. "Time between two steps" has a
				/// minimum of 1, while the others start at 0. Optional pre- and post-active times
				/// are placed after the base step.
				/// </summary>
				private ConfigurationItem CreateSteps(BenefitResponseDto benefit) {
					ConfigurationItem steps = new ConfigurationItem {
						Name = "steps",
						IsGroup = true,
						SubItems = new List<ConfigurationItem> {
							new ConfigurationItem {
								Name = "Active time base step",
								MinValue = "0",
								MaxValue = Convert.ToString(ushort.MaxValue),
								DefaultValue = "",
								ValueType = "UINTEGER",
								Value = Convert.ToString((ushort) benefit.BaseDuration.TotalSeconds),
								IsReadOnly = false,
								IsGroup = false
							},
							new ConfigurationItem {
								Name = "Number of steps",
								MinValue = "0",
								MaxValue = Convert.ToString(byte.MaxValue),
								DefaultValue = "",
								ValueType = "UINTEGER",
								Value = Convert.ToString((byte) benefit.IntervalCount),
								IsReadOnly = false,
								IsGroup = false
							},
							new ConfigurationItem {
								Name = "Time between two steps",
								MinValue = "1",
								MaxValue = Convert.ToString(ushort.MaxValue),
								DefaultValue = "",
								ValueType = "UINTEGER",
								Value = Convert.ToString((ushort) benefit.IntervalDuration.TotalSeconds),
								IsReadOnly = false,
								IsGroup = false
							}
						}
					};
					// Both optional items go to index 1, post first, so pre ends up ahead of it.
					// With both set, the order is base step, pre-active, post-active, number of
					// steps, time between steps.
					if (postActiveTime != null) {
						steps.SubItems.Insert(1, new ConfigurationItem {
							Name = "Post-Active time",
							MinValue = "0",
							MaxValue = Convert.ToString(ushort.MaxValue),
							DefaultValue = "",
							ValueType = "UINTEGER",
							Value = Convert.ToString((ushort) postActiveTime.Value.TotalSeconds),
							IsReadOnly = false,
							IsGroup = false
						});
					}

					// Inserted after post-active so that it takes index 1 and pushes post-active
					// to index 2.
					if (preActiveTime != null) {
						steps.SubItems.Insert(1, new ConfigurationItem {
							Name = "Pre-Active time",
							MinValue = "0",
							MaxValue = Convert.ToString(ushort.MaxValue),
							DefaultValue = "",
							ValueType = "UINTEGER",
							Value = Convert.ToString((ushort) preActiveTime.Value.TotalSeconds),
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
