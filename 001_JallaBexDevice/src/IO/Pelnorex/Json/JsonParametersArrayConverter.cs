/*
 * Turns a JSON array into whatever type the property asks for by handing it back to the same
 * serializer; any token that is not an array, such as null or an object, reads as null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaBex.Device.IO.Pelnorex.Json
{
    /// <summary>
    /// Reads a response's "Parameters" array into a typed list; can only read.
    /// </summary>
    public class JsonParametersArrayConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) { return true; }
        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Passing the serializer on keeps its settings and converters in force for each
            // element.
            return (JToken.Load(reader) as JArray)?.ToObject(objectType, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
    }
}
