/*
 * Describes one data carrier type that a device handles, with its database id and the list of
 * segments configured on that carrier.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceDataCarrierConfigurationDto
    {
        [DataMember(Name = "databaseId")]
        public long Id { get; set; }

        [DataMember(Name = "type")]
        public DeviceDataCarrierType Type { get; set; }

        [DataMember(Name = "segments")]
        public List<DeviceDataCarrierSegmentDto> Segments { get; set; }
    }
}
