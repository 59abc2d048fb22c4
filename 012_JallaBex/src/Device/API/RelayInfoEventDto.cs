/*
 * Base for command results that list relays.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public abstract class RelayInfoEventDto : DeviceCommandEventDto
    {
        [DataMember(Name = "relays")]
        public List<RelayInfoDto> Relays { get; set; }
    }
}
