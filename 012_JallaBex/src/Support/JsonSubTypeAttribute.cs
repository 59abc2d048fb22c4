using System;

namespace JallaBex.Support
{
	/// <summary>
	/// Maps a subtype name, as found in the JsonTypeInfo property, to the subtype.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true)]
	public class JsonSubTypeAttribute : Attribute
	{
		public JsonSubTypeAttribute(Type type, string name)
		{
			Type = type;
			Name = name;
		}

		public Type Type { get; private set; }

		public string Name { get; private set; }
	}
}
