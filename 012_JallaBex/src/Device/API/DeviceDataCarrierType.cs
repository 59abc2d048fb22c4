using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
	/// <summary>
	/// The <see cref="DeviceDataCarrierType"/> - data carrier type.
	/// </summary>
	public enum DeviceDataCarrierType
	{
		/// <summary>
		///		The HIDtag1S data carrier type.
		/// </summary>
		[EnumMember(Value = "HITAG1S")]
		Hitag1S,

		/// <summary>
		///		The Mifare Classic data carrier type.
		/// </summary>
		[EnumMember(Value = "MIFARE_CLASSIC")]
		MifareClassic,

		/// <summary>
		///		The Legic data carrier type.
		/// </summary>
		[EnumMember(Value = "LEGIC")]
		Legic,

		/// <summary>
		///		The ISO1569 data carrier type.
		/// </summary>
		[EnumMember(Value = "ISO15693")]
		ISO15693
	}
}
