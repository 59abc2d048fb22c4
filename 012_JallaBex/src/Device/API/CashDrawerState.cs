using System;

namespace JallaBex.Device.API
{
	/// <summary>
	/// Enum for the <see cref="CashDrawerState"/>.
	/// </summary>
	public enum CashDrawerState
	{
		/// <summary>
		/// Open.
		/// </summary>
		Open,

		/// <summary>
		/// Closed.
		/// </summary>
		Closed
	}
}
