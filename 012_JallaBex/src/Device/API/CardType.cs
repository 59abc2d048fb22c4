namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="CardType" /> enum.
	/// </summary>
	public enum CardType
	{
		/// <summary>
		///     Number.
		/// </summary>
		Number,

		/// <summary>
		///     QR-code.
		/// </summary>
		Qrcode,

		/// <summary>
		///     PIN.
		/// </summary>
		Pin
	}
}
