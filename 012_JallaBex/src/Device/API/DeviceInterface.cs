namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="DeviceInterface" /> enum.
	/// </summary>
	public enum DeviceInterface
	{
		/// <summary>
		///     COM port.
		/// </summary>
		COM,

		/// <summary>
		///     Local Area Network.
		/// </summary>
		LAN,

		/// <summary>
		///     USB interface.
		/// </summary>
		USB = 3,

		/// <summary>
		///     Virtual COM port.
		/// </summary>
		VCP = 2
	}
}
