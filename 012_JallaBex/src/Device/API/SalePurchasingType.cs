/*
 * Lists purchasing types with explicit values 0 to 5.
 */
namespace JallaBex.Device.API
{
	public enum SalePurchasingType
	{
		DirectDebit = 0,
		Later = 1,
		ConsumptionCredit = 2,
		Selection = 3,
		Shopping = 4,
		ShoppingAndSelection = 5,
	}
}
