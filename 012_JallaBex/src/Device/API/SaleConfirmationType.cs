namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="SaleConfirmationType" /> enum.
	/// </summary>
	public enum SaleConfirmationType
	{
		/// <summary>
		///     Identification (e.g. NFC reader).
		/// </summary>
		Identification,

		/// <summary>
		///     Device button (customer presses a button typically on the device).
		/// </summary>
		DeviceButton,

		/// <summary>
		///     Product selection.
		/// </summary>
		ProductSelection
	}
}
