namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="DeviceManagerEventType" /> enum.
	/// </summary>
	public enum DeviceManagerEventType
	{
		/// <summary>
		///     Signal.
		/// </summary>
		Signal,

		/// <summary>
		///     Wait for response..
		/// </summary>
		WaitForResponse = 1
	}
}
