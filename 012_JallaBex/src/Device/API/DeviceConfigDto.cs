/*
 * Device configuration contract with identity, name, connection type, model, a free-form
 * configuration map and the data carrier configurations, which travel as dataCarrierConfigurations
 * although the property is named TransponderConfigurations. DeviceDto extends it with runtime
 * state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceConfigDto
    {
        [DataMember(Name = "databaseId")]
        public long Id { get; set; }

        [DataMember(Name = "name")]
        public String Name { get; set; }

        [DataMember(Name = "connectionType")]
        public DeviceInterface Interface { get; set; }

        [DataMember(Name = "model")]
        public DeviceModel Model { get; set; }

        [DataMember(Name = "configurations")]
        public Dictionary<String, Object> Configurations { get; set; }

        [DataMember(Name = "dataCarrierConfigurations")]
        public List<DeviceDataCarrierConfigurationDto> TransponderConfigurations { get; set; }
    }
}
