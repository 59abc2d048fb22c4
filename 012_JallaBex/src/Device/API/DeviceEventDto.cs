/*
 * Base for events that devices report to the server. Each subclass supplies its Url, and the HTTP
 * method is POST unless a subclass overrides it.
 */
using RestSharp;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public abstract class DeviceEventDto
    {
        [DataMember(Name = "deviceId")]
        public long DeviceId { get; set; }

        public virtual Method Method
        {
            get
            {
                return Method.POST;
            }
        }

        public abstract string Url { get; }
    }
}
