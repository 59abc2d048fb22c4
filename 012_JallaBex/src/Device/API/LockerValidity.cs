using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="LockerValidity" /> enum.
	/// </summary>
	public enum LockerValidity
	{
		/// <summary>
		///     Sales day.
		/// </summary>
		[EnumMember(Value = "DAY_OF_CHECKIN")]
		DayOfCheckin,

		/// <summary>
		///     Sales day plus checkin day.
		/// </summary>
		[EnumMember(Value = "OFFSET_CHECKIN")]
		OffsetCheckin,

		/// <summary>
		///     Infinite.
		/// </summary>
		[EnumMember(Value = "INFINITE")]
		Infinite
	}
}
