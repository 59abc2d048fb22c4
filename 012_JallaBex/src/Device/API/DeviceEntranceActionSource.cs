using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
	/// <summary>
	/// The <see cref="DeviceEntranceActionSource"/> enum.
	/// </summary>
	public enum DeviceEntranceActionSource
	{
		/// <summary>
		/// If entrance is granted.
		/// </summary>
		[EnumMember(Value = "ENTRANCE_GRANTED")]
		EntranceGranted,

		/// <summary>
		/// If device is not able to identify source of type.
		/// </summary>
		[EnumMember(Value = "ERROR")]
		Error
	}
}
