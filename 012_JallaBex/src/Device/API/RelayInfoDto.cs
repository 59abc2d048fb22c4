/*
 * Relay entry identified only by its name.
 */
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class RelayInfoDto
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
