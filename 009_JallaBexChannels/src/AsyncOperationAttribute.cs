using System;

namespace JallaBex.Channels {
	/// <summary>
	/// Marks an operation whose result is a Task that the caller awaits.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class AsyncOperationAttribute : Attribute {
	}
}
