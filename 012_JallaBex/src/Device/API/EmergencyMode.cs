namespace JallaBex.Device.API
{
	/// <summary>
	///     The emergency mode.
	/// </summary>
	public enum EmergencyMode
	{
		/// <summary>
		///     Allow.
		/// </summary>
		Allow,

		/// <summary>
		///     Deny.
		/// </summary>
		Deny
	}
}
