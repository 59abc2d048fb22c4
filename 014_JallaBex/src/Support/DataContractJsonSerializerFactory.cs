using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace JallaBex.Support
{
	/// <summary>
	/// Provides a properly configured <see cref="DataContractJsonSerializer"/> instance.
	/// </summary>
	public static class DataContractJsonSerializerFactory
	{
		/// <summary>
		/// Returns a configured <see cref="DataContractJsonSerializer"/> instance
		/// for the specified type and date format.
		/// </summary>
		/// <param name="type">
		/// The type of object the <see cref="DataContractJsonSerializer"/> will handle.
		/// </param>
		/// <param name="dateFormat">
		/// The format of the date data on the DataContract.
		/// </param>
		/// <example>
		/// var serializer = DataContractJsonSerializerFactory
		/// .CreateSerializer(typeof(Notification), "yyyy/MM/dd HH:mm:ss");
		/// </example>
		public static DataContractJsonSerializer CreateSerializer (Type type, string dateFormat)
		{
			// The date format string applies to every DateTime member the serializer reads or
			// writes, replacing the default "/Date(...)/" form. UseSimpleDictionaryFormat writes
			// dictionaries as plain JSON objects such as {"a":1} instead of arrays of Key/Value
			// pairs.
			return new DataContractJsonSerializer (type, new DataContractJsonSerializerSettings {
				DateTimeFormat = new DateTimeFormat (dateFormat),
				UseSimpleDictionaryFormat = true
			});
		}
	}
}
