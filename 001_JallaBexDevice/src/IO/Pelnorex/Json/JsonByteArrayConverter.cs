/*
 * Converts byte arrays to and from JSON strings of hex text with a "0x" prefix, using HexConverter
 * in both directions.
 */
using Newtonsoft.Json;
using JallaBex.Support;
using System;

namespace JallaBex.Device.IO.Pelnorex.Json
{
    public class JsonByteArrayConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(byte[]);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only string tokens are accepted, and null or any other token throws
            // ArgumentException.
            if (reader.TokenType != JsonToken.String)
            {
                throw new ArgumentException("Only string types supported!");
            }

            string str = serializer.Deserialize<string>(reader);
            return HexConverter.ToByteArray(str, "0x");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            byte[] bytes = value as byte[];
            writer.WriteValue(bytes.ToHexString("0x"));
        }
    }
}
