namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="LockerState" /> enum.
	/// </summary>
	public enum LockerState
	{
		/// <summary>
		///     Locker is opened.
		/// </summary>
		Open,

		/// <summary>
		///     Locker is closed.
		/// </summary>
		Closed
	}
}
