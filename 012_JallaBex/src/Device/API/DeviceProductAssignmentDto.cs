/*
 * Assigns a product to a device. ProductId is read from and written to the JSON key shelf.
 */
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceProductAssignmentDto
    {
        [DataMember(Name = "fkDevice")]
        public long DeviceId { get; set; }

        [DataMember(Name = "shelf")]
        public string ProductId { get; set; }
    }
}
