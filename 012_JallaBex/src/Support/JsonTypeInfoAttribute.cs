using System;

namespace JallaBex.Support
{
	/// <summary>
	/// Names the JSON property that holds the subtype name of a polymorphic type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
	public class JsonTypeInfoAttribute : Attribute
	{
		public string Property { get; set; }
	}
}
