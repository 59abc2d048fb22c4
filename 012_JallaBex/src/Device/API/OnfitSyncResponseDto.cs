/*
 * Sync payload listing the time profiles and the users to load.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class OnfitSyncResponseDto
    {
        [DataMember(Name = "timeProfiles")]
        public List<OnfitTimeProfileDto> TimeProfiles { get; set; }

        [DataMember(Name = "users")]
        public List<OnfitUserDto> Users { get; set; }
    }
}
