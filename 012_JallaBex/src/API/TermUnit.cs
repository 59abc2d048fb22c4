using System.Runtime.Serialization;

namespace JallaBex.API
{
	/// <summary>
	///     The <see cref="TermUnit" /> enum.
	/// </summary>
	public enum TermUnit
	{
		/// <summary>
		///     The minutes.
		/// </summary>
		[EnumMember(Value = "MINUTES")]
		Minutes,

		/// <summary>
		///     The hours.
		/// </summary>
		[EnumMember(Value = "HOURS")]
		Hours,

		/// <summary>
		///     The days
		/// </summary>
		[EnumMember(Value = "DAY")]
		Days,

		/// <summary>
		///     The weeks.
		/// </summary>
		[EnumMember(Value = "WEEK")]
		Weeks,

		/// <summary>
		///     The months.
		/// </summary>
		[EnumMember(Value = "MONTH")]
		Months,

		/// <summary>
		/// The years.
		/// </summary>
		[EnumMember(Value = "YEAR")]
		Years
	}
}
