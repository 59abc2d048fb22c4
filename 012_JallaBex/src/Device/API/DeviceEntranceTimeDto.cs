/*
 * An availability entry that also carries its database id, serialized as databaseId.
 */
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceEntranceTimeDto : DeviceAvailabilityDto
    {
        [DataMember(Name = "databaseId")]
        public long Id { get; set; }
    }
}
