/*
 * Named time profile holding a benefit id and its availability windows.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class OnfitTimeProfileDto
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Users carry a field with the same name, benefitId.
        /// </summary>
        [DataMember(Name = "benefitId")]
        public long BenefitId { get; set; }

        [DataMember(Name = "availabilities")]
        public List<DeviceAvailabilityDto> Availabilities { get; set; }
    }
}
