/*
 * Data contract for one benefit assigned to a device: its database id, its name, the assigned
 * benefit's id and a free-form parameter map.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceBenefitAssignmentDto
    {
        [DataMember(Name = "databaseId")]
        public long Id { get; set; }

        [DataMember(Name = "name")]
        public String Name { get; set; }

        [DataMember(Name = "benefitId")]
        public long BenefitId { get; set; }

        [DataMember(Name = "parameters")]
        public Dictionary<String, Object> Parameters { get; set; }
    }
}
