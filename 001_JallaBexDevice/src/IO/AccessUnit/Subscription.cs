/*
 * Data contract that maps a subscription reply's id member onto Id.
 */
using System.Runtime.Serialization;
using JallaBex.Device.IO;

namespace JallaBex.Device.IO.AccessUnit
{
    [DataContract]
    public class Subscription
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
    }
}
