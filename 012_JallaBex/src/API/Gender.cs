namespace JallaBex.API
{
	/// <summary>
	///     The gender type of an customer.
	/// </summary>
	public enum Gender
	{
		/// <summary>
		///     Male.
		/// </summary>
		Male,

		/// <summary>
		///     Female.
		/// </summary>
		Female,

		/// <summary>
		///     Unisex.
		/// </summary>
		Unisex
	}
}
