using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace JallaBex.Support
{
	public static class JsonUtils
	{
		public static class JObject
		{
			/// <summary>
			///     Creates a <see cref="JObject" /> from an object.
			/// </summary>
			/// <param name="value">
			///     The object that will be used to create <see cref="JObject" />.
			/// </param>
			/// <param name="serializer">
			///     The <see cref="JsonSerializer" />.
			/// </param>
			/// <returns>
			///     A <see cref="JObject" /> with the values of the specified object.
			/// </returns>
			public static Newtonsoft.Json.Linq.JObject FromObjectInternal(object value, JsonSerializer serializer)
			{
				// Reaches a private member of the serializer by reflection, so any Newtonsoft.Json
				// version that renames or removes it makes this throw.
				FieldInfo field = serializer.GetType().GetField("_serializerWriter", BindingFlags.NonPublic | BindingFlags.Instance);

				if (field == null)
				{
					throw new JsonSerializationException(string.Format("Could not find field '_serializerWriter' in {0}", serializer.GetType()));
				}

				object obj = field.GetValue(serializer);

				if (obj == null)
				{
					throw new JsonSerializationException(string.Format("Could not get '_serializerWriter' from {0}", serializer.GetType()));
				}

				// The signature must match the six parameter types exactly, or GetMethod returns
				// null.
				MethodInfo method = obj.GetType().GetMethod("SerializeObject", BindingFlags.NonPublic | BindingFlags.Instance, null, new[]
				{
					typeof(JsonWriter),
					typeof(object),
					typeof(JsonObjectContract),
					typeof(JsonProperty),
					typeof(JsonContainerContract),
					typeof(JsonProperty)
				}, null);

				if (method == null)
				{
					throw new JsonSerializationException(string.Format("Could not find method 'SerializeObject' in {0}", obj.GetType()));
				}

				using (JTokenWriter jtokenWriter = new JTokenWriter())
				{
					// The cast throws InvalidCastException when the value does not resolve to an
					// object contract, such as a list or primitive.
					JsonObjectContract contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(value.GetType());
					// The three trailing nulls pass no member or container context, so the value
					// is written as a root object.
					method.Invoke(obj, new object[]
					{
						jtokenWriter,
						value,
						contract,
						null,
						null,
						null
					});
					// The token is read inside the using block, before the writer is disposed.
					return (Newtonsoft.Json.Linq.JObject)jtokenWriter.Token;
				}
			}
		}
	}
}
