/*
 * Reads responses in two passes. First the serializer populates the ordinary properties onto a new
 * or given instance. Then the status object is taken from whichever of the RequestStatus or Result
 * properties is present and set on Status by reflection. Writing is off, so responses serialize by
 * the default rules.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;

namespace JallaBex.Device.IO.Pelnorex.Json
{
    public class JsonResponseConverter : JsonConverter
    {
        private readonly string[] StatusProperties = new[] { "RequestStatus", "Result" };

        public override bool CanConvert(Type objectType)
        {
            return typeof(BaseResponse).IsAssignableFrom(objectType);
        }

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject responseObject = JObject.Load(reader);
            // An empty object yields null.
            if (!responseObject.HasValues)
            {
                return null;
            }

            JsonContract contract = serializer.ContractResolver.ResolveContract(objectType);
            if (existingValue == null)
            {
                // Uses the resolved contract's creator when the caller supplies no instance.
                existingValue = contract.DefaultCreator();
            }

            // Deserialize the basic state variables first
            serializer.Populate(responseObject.CreateReader(), existingValue);

            // Deserialize the status
            var property = objectType.GetProperty("Status");
            // Single requires exactly one status property, matched without regard to case, so
            // having both or neither throws. For example, {"Result":{"Successful":true}} sets
            // Status.Successful to true.
            object status = responseObject.Properties()
                          .Single(p => IsStatusProperty(p))
                          .Value.ToObject(property.PropertyType, serializer);

            property.SetValue(existingValue, status);

            return existingValue;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        private bool IsStatusProperty(JProperty jsonProperty)
        {
            return StatusProperties.Any(name => string.Equals(name, jsonProperty.Name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
