using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    /// <summary>
    /// Reads the locker segments from the "LockerSegments" array of a response's parameters, the
    /// key under which they are written; can only read.
    /// </summary>
    public class JsonNetWriterLockerInfoConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) { return typeof(List<NetWriterLockerInfo>).IsAssignableFrom(objectType); }
        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var segments = JToken.Load(reader) as JObject;
            return segments?["LockerSegments"]?.ToObject<List<NetWriterLockerInfo>>(serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
    }
}
