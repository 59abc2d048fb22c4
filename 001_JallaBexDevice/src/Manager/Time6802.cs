/*
 * Drives a 6800-style controller that serves two beds on one address through two ports. Instead of
 * a single connection request it keeps one per bed. Each device lifecycle step (add, remove,
 * register receiver, start, stop) is repeated for both in list order. Its configuration carries
 * one step group per bed, both filled from the same benefit.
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

			public class Time6802 : Time6800 {

				/// <summary>
				/// Index 0 is bed 1 and index 1 is bed 2; both entries are added in the
				/// constructor.
				/// </summary>
				private readonly List<BaseDeviceClientRequest> devices = new List<BaseDeviceClientRequest>();

				public Time6802(IDeviceManagerService deviceManagerService,
								ISettingsService settingsService,
								EventBroker eventBroker,
								long id,
								string name,
								TimeSpan? preActiveTime,
								TimeSpan? postActiveTime,
								int requestTimeout,
								string address,
								uint port1,
								uint port2,
								bool useOnlinePrice)
					: base(deviceManagerService, settingsService, eventBroker, id, name, preActiveTime, postActiveTime, requestTimeout, useOnlinePrice) {

					// Each request id is the device id with the bed appended: id 42 gives "42
					// (Sunbed 1)" on port1 and "42 (Sunbed 2)" on port2.
					devices.Add(CreateOpenRequest(id + " (Sunbed 1)", address, port1));
					devices.Add(CreateOpenRequest(id + " (Sunbed 2)", address, port2));
				}

				/// <summary>
				/// The device as a whole is identified by bed 1's id.
				/// </summary>
				public override string UniqueDeviceId => devices[0].UniqueDeviceId;

				protected override void AddDevice() {
					foreach (var device in devices) {
						client.Add(device, this);
					}
				}

				protected override void RemoveDevice() {
					foreach (var device in devices) {
						client.Remove(device.UniqueDeviceId);
					}
				}

				protected override void RegisterReceiver() {
					foreach (var device in devices) {
						RegisterReceiver(device.UniqueDeviceId);
					}
				}

				protected override void StartDevice() {
					foreach (var device in devices) {
						StartDevice(device.UniqueDeviceId);
					}
				}

				protected override void StopDevice() {
					foreach (var device in devices) {
						StopDevice(device.UniqueDeviceId);
					}
				}

				/// <summary>
				/// Same standard rate as the single-bed device, followed by one step group per bed
				/// with identical values.
				/// </summary>
				protected override List<ConfigurationItem> CreateApplication(BenefitResponseDto benefit) {
					return new List<ConfigurationItem> {
						CreateStandardRate(benefit, showPrice),
						CreateDevice("Sunbed 1", benefit),
						CreateDevice("Sunbed 2", benefit)
					};
				}
			}
		}
	}
}
