/*
 * Info device type that only forwards its constructor arguments to the base class. It defines an
 * identification request whose VendorInformationValue is stored as the parameter of the same name.
 */
using Newtonsoft.Json;
using JallaBex.Device.API;
using JallaBex.Events;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
			public class Info : FL
			{			
				public Info(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout) : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
				{
				}

				#region CODE

				public class CardIdentificationRequest : FL.CardIdentificationRequest
				{
					[JsonIgnore]
					public int VendorInformationValue { get => GetParameter<int>("VendorInformationValue"); set => SetParameter("VendorInformationValue", value); }
				}

				#endregion
			}
        }
    }
}
