/*
 * Device event log entry posted to the server's event log endpoint. It carries a level, a source,
 * and a message code with arguments, such as the locker codes in MessageCode.
 */
using System.Runtime.Serialization;
using RestSharp;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceEventLogDto : DeviceEventDto
    {
        [DataMember(Name = "level")]
        public DeviceEventLogLevel Level { get; set; }

        [DataMember(Name = "source")]
        public DeviceEventLogSource Source { get; set; }

        [DataMember(Name = "messageCode")]
        public string MessageCode { get; set; }

        [DataMember(Name = "messageArgs")]
        public object[] MessageArgs { get; set; }

        /// <summary>
        /// The card number is serialized under the JSON key uid.
        /// </summary>
        [DataMember(Name = "uid")]
        public string CardNumber { get; set; }

        public override string Url
        {
            get
            {
                // Sent with the inherited POST method.
                return "/rest-api/device/eventlog";
            }
        }
    }
}
