/*
 * Return device type that forwards its constructor arguments to the base class and defines its own
 * message shapes. These are an action-started notification that adds the IsUsed and IsValidData
 * flags, and an identification request that adds an AntennaNumber.
 */
using Newtonsoft.Json;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Device.Manager.Resources;
using JallaBex.Events;
using JallaBex.Support;
using DC = JallaBex.Device.IO.Pelnorex.DirectConnect;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
			public class Return : FL
			{			
				public Return(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout) : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                }

                [JsonContract("FL_ActionStartedNotification")]
				public class ActionStartedNotification : FL.ActionStartedNotification
				{
					[JsonIgnore]
					public bool IsUsed { get => GetParameter<bool>("IsUsed"); set => SetParameter("IsUsed", value); }
					[JsonIgnore]
					public bool IsValidData { get => GetParameter<bool>("IsValidData"); set => SetParameter("IsValidData", value); }
                }

                public class CardIdentificationRequest : FL.CardIdentificationRequest
                {
                    /// <summary>
                    /// AntennaNumber is a byte, so its values range from 0 to 255, and it is stored
                    /// as the parameter of the same name.
                    /// </summary>
                    [JsonIgnore]
                    public byte AntennaNumber { get => GetParameter<byte>("AntennaNumber"); set => SetParameter("AntennaNumber", value); }
                }
            }
        }
    }
}
