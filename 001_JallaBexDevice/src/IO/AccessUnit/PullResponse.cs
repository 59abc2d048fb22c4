/*
 * Holds the events array of a pull reply; with Json.NET each element goes through
 * JsonEventConverter.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using JallaBex.Device.IO.AccessUnit;
using JallaBex.Device.IO;

namespace JallaBex.Device.IO.AccessUnit
{
    [DataContract]
    public class PullResponse
    {
        [DataMember(Name = "events")]
        public List<Event> Events { get; set; }
    }
}
