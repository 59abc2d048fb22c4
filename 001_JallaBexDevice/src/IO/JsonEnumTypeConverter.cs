/*
 * Json.NET converter for any enum type. Reading turns the token's value into text and parses it
 * with EnumUtils. Writing emits the enum's name in String mode, which is the parameterless
 * default; otherwise it passes the boxed value to the writer unchanged.
 */
using Newtonsoft.Json;

using JallaBex.Support;

using System;

namespace JallaBex.Device.IO
{
    public class JsonEnumTypeConverter : JsonConverter
    {
        private readonly JsonEnumType enumType;

        public JsonEnumTypeConverter() : this(JsonEnumType.String) { }

        public JsonEnumTypeConverter(JsonEnumType enumType)
        {
            this.enumType = enumType;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.IsEnum;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var value = reader.Value.ToString();
            return EnumUtils.Parse(objectType, value);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (enumType == JsonEnumType.String)
            {
                var name = EnumUtils.GetName(value.GetType(), value);
                writer.WriteValue(name);
            }
            else
            {
                // In any mode other than String, the writer chooses how to render the boxed enum
                // value.
                writer.WriteValue(value);
            }
        }
    }
}
