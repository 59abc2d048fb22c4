/*
 * Reply to a device manager poll, holding the pending commands and a status entry for each device.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceManagerPollingResponseDto
    {
        [DataMember(Name = "commands")]
        public List<DeviceManagerCommandDto> Commands { get; set; }

        [DataMember(Name = "deviceStatus")]
        public List<DeviceStatusDto> DeviceStatus { get; set; }
    }
}
