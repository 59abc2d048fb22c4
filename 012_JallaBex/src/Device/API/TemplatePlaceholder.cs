/*
 * Holds template placeholder keys as string constants grouped by nested class, each written as a
 * lowercase-first prefix, a dot and a field name, such as customer.firstname or
 * productVariant.price.
 */
namespace JallaBex.Device.API
{
	/// <summary>
	///     Provides the possibilities for the placeholders of a template.
	/// </summary>
	public static class TemplatePlaceholder
	{
		public static class Customer
		{
			public const string Firstname = "customer.firstname";
			public const string Lastname = "customer.lastname";
			public const string ConsumptionCredit = "customer.consumptionCredit";
		}

		public static class ProductVariant
		{
			public const string Name = "productVariant.name";
			public const string FullName = "productVariant.fullName";
			public const string Price = "productVariant.price";
		}
	}
}
