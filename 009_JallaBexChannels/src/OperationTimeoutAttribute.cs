using System;

namespace JallaBex.Channels {
	/// <summary>
	/// Marks a TimeSpan parameter of an operation as the timeout that the client proxy sets on its
	/// channel before the call.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public class OperationTimeoutAttribute : Attribute {
	}
}
