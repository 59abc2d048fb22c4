using System;
using System.Collections.Generic;

namespace JallaBex.Events
{
	/// <summary>
	///     The eventargs converter.
	/// </summary>
	/// <typeparam name="T">
	///     Type of the eventargs.
	/// </typeparam>
	public interface IEventArgsConverter<T>
		where T : EventArgs
	{
		/// <summary>
		///     Serializes the arguments.
		/// </summary>
		/// <param name="e">
		///     The argument.
		/// </param>
		/// <returns>
		///     A dictionary of named values.
		/// </returns>
		Dictionary<string, object> Serialize(T e);

		/// <summary>
		///     Deserializes the argumennts.
		/// </summary>
		/// <param name="extras">
		///     The extra parameters.
		/// </param>
		/// <returns>
		///     The deserialized argument.
		/// </returns>
		T Deserialize(Dictionary<string, object> extras);
	}
}
