/*
 * Cash device type with no behaviour of its own: its constructor passes every argument unchanged
 * to the base class, so all device handling comes from the base.
 */
using JallaBex.Device.API;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Events;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            public class Cash : FL
            {
                public Cash(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout) : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                }
            }
        }
    }
}
