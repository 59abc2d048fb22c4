/*
 * Handles every type that carries JsonTypeInfo, directly or inherited. Reading loads the object
 * and looks up the subtype whose JsonSubType name matches the value of the type-info property. It
 * then fills a new instance of that subtype. Writing serializes the value and adds the subtype
 * name when the runtime type is listed.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaBex.Support
{
	/// <summary>
	/// Reads and writes the subtypes of a type marked with JsonTypeInfo and JsonSubType: the
	/// subtype's name goes into the JsonTypeInfo property.
	/// </summary>
	public class JsonSubTypeConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType.GetCustomAttribute<JsonTypeInfoAttribute>(true) != null;
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			var json = Newtonsoft.Json.Linq.JObject.Load(reader);
			// When the property is missing, name is null, and no attribute matches unless one was
			// declared with a null name.
			var name = (string)json[GetTypeInfo(objectType).Property];
			// The lookup uses the requested type, so the JsonSubType attributes must sit on that
			// type or on a class it inherits from.
			var subType = objectType.GetCustomAttributes<JsonSubTypeAttribute>(true).FirstOrDefault(a => a.Name == name);

			if (subType == null)
			{
				throw new JsonSerializationException(string.Format("Unknown subtype '{0}' of {1}", name, objectType));
			}

			// Passing true allows a non-public parameterless constructor.
			var value = Activator.CreateInstance(subType.Type, true);
			// Populate fills the existing instance instead of deserializing a new one.
			serializer.Populate(json.CreateReader(), value);

			return value;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var type = value.GetType();
			var subType = type.GetCustomAttributes<JsonSubTypeAttribute>(true).FirstOrDefault(a => a.Type == type);
			var json = JsonUtils.JObject.FromObjectInternal(value, serializer);

			if (subType != null)
			{
				// A runtime type without its own JsonSubType entry is written without the
				// type-info property.
				json[GetTypeInfo(type).Property] = subType.Name;
			}

			json.WriteTo(writer);
		}

		private static JsonTypeInfoAttribute GetTypeInfo(Type type)
		{
			return type.GetCustomAttribute<JsonTypeInfoAttribute>(true);
		}
	}
}
