namespace JallaBex.Device.API
{
	/// <summary>
	/// Explicit values keep the numbers stable if members are reordered.
	/// </summary>
	public enum SalePurchasingType
	{
		DirectDebit = 0,
		Later = 1,
		ConsumptionCredit = 2,
	}
}
