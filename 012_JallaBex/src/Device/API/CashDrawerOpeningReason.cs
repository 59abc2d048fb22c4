using System;

namespace JallaBex.Device.API
{
	/// <summary>
	/// Enum for the <see cref="CashDrawerOpeningReason"/>.
	/// </summary>
	public enum CashDrawerOpeningReason
	{
		/// <summary>
		/// Sale.
		/// </summary>
		Sale,

		/// <summary>
		/// Opening request.
		/// </summary>
		OpeningRequest,

		/// <summary>
		/// Manual.
		/// </summary>
		Manual,

		/// <summary>
		/// Opened with no opening command before it.
		/// </summary>
		TimedOut
	}
}
