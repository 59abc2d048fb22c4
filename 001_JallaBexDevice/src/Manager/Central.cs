/*
 * Central device type that adds no behaviour beyond the base constructor and defines its own
 * message shapes. These are an action-started notification reporting an event code and the lock
 * number involved, and an identification request carrying a vendor information value.
 */
using Newtonsoft.Json;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Events;
using System;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
			public class Central : FL
			{			
				public Central(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout) : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                }

				/// <summary>
				/// Members have explicit, non-contiguous values, so inserting a new member never
				/// shifts the values of the others.
				/// </summary>
				public enum EventType
				{
					FIUVerificationError = 16,
					CommunicationError = 17,
					LockerNumberUnknown = 20,
					LockOpened = 32,
					LockClosed = 33,
					ErrorOpeningLock = 34,
					LockerManipulated = 35
				}

                [JsonContract("FL_ActionStartedNotification")]
				public class ActionStartedNotification : IO.Pelnorex.DirectConnect.BaseDeviceNotification
				{
					[JsonIgnore]
					public EventType EventType { get => GetParameter<EventType>("EventType"); set => SetParameter("EventType", value); }
					/// <summary>
					/// The lock number is an unsigned 16-bit value, from 0 to 65535.
					/// </summary>
					[JsonIgnore]
					public UInt16 InvolvedLockNumber { get => GetParameter<UInt16>("InvolvedLockNumber"); set => SetParameter("InvolvedLockNumber", value); }
                }

                public class CardIdentificationRequest : FL.CardIdentificationRequest
                {
                    [JsonIgnore]
                    public int VendorInformationValue { get => GetParameter<int>("VendorInformationValue"); set => SetParameter("VendorInformationValue", value); }
                }
            }
        }
    }
}
