using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="QrcodeFormat" /> enum.
	/// </summary>
	public enum QrcodeFormat
	{
		/// <summary>
		///     Number.
		/// </summary>
		[EnumMember(Value = "CARD_NUMBER")]
		Number,

		/// <summary>
		///     JSON.
		/// </summary>
		[EnumMember(Value = "JSON")]
		Json,

		/// <summary>
		///     XML.
		/// </summary>
		[EnumMember(Value = "XML")]
		Xml,

		/// <summary>
		///     CSV.
		/// </summary>
		[EnumMember(Value = "CSV")]
		Csv
	}
}
