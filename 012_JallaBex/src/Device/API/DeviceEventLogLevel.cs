namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="DeviceEventLogLevel" /> enum.
	/// </summary>
	public enum DeviceEventLogLevel
	{
		/// <summary>
		///     Debug log level.
		/// </summary>
		Debug,

		/// <summary>
		///     Informational level.
		/// </summary>
		Info,

		/// <summary>
		///     Warning level.
		/// </summary>
		Warn,

		/// <summary>
		///     Error level.
		/// </summary>
		Error,

		/// <summary>
		///     Fatal level.
		/// </summary>
		Fatal
	}
}
