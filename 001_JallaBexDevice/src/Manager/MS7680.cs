/*
 * Inherits MS7580 framing, barcode classification and revision query unchanged; only the
 * constructor is declared.
 */
using log4net;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.HHP;
using JallaBex.Events;
using JallaBex.Support;
using System.Numerics;

namespace JallaBex.Device.Manager
{
    partial class Honeywell
    {
        public class MS7680 : MS7580
        {
            public MS7680(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }
        }
    }
}
