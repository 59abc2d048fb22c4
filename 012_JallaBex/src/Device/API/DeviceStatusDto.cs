/*
 * Status of one device: whether it is enabled and its connection state.
 */
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceStatusDto
    {
        [DataMember(Name = "deviceId")]
        public long DeviceId { get; set; }

        /// <summary>
        /// Serialized as active.
        /// </summary>
        [DataMember(Name = "active")]
        public bool IsEnabled { get; set; }

        [DataMember(Name = "connectionStatus")]
        public ConnectionStatus Status { get; set; }
    }
}
