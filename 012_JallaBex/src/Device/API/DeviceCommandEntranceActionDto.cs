/*
 * Entrance action that carries a device manager command type and its parameter map, both mapped
 * for Json.NET under snake-case names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JallaBex.Device.API
{
    public class DeviceCommandEntranceActionDto : DeviceEntranceActionDto
    {
        [JsonProperty(PropertyName="command_type")]
        public DeviceManagerCommandType Type { get; set; }

        [JsonProperty(PropertyName="command_parameters")]
        public Dictionary<string, object> Parameters { get; set; }
    }
}
