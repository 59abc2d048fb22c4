using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
	/// <summary>
	/// The <see cref="DeviceDisplayTextKey"/>.
	/// </summary>
	public enum DeviceDisplayTextKey
	{
		/// <summary>
		/// Idle device state.
		/// </summary>
		[EnumMember(Value = "IDLE")]
		Idle,

		/// <summary>
		/// Check-in state.
		/// </summary>
		[EnumMember(Value = "CHECKIN")]
		Checkin,

		/// <summary>
		/// Check-out state.
		/// </summary>
		[EnumMember(Value = "CHECKOUT")]
		Checkout,

		/// <summary>
		/// If reading of card failed.
		/// </summary>
		[EnumMember(Value = "ERROR_READING_CARD")]
		ErrorReadingCard,

		/// <summary>
		/// Unknown error.
		/// </summary>
		[EnumMember(Value = "ERROR_UNKNOWN")]
		ErrorUnknown,

		/// <summary>
		/// Vending not active / not on stock.
		/// </summary>
		[EnumMember(Value = "VENDING_INACTIVE")]
		VendingInactive,

		/// <summary>
		/// Vending not valid for sale.
		/// </summary>
		[EnumMember(Value = "VENDING_DISABLED")]
		VendingDisabled,

		/// <summary>
		/// Vending credit.
		/// </summary>
		[EnumMember(Value = "VENDING_CREDIT")]
		VendingCredit,

		/// <summary>
		/// Vending confirmation.
		/// </summary>
		[EnumMember(Value = "VENDING_CONFIRMATION")]
		VendingConfirmation,

		/// <summary>
		/// Insufficient funds.
		/// </summary>
		[EnumMember(Value = "VENDING_INSUFFICIENT_FUNDS")]
		VendingInsufficientFunds,

		/// <summary>
		/// Purchase not allowed.
		/// </summary>
		[EnumMember(Value = "VENDING_NOT_ALLOWED")]
		VendingNotAllowed,

		/// <summary>
		/// Successful dispense, but still one item in vendingspiral.
		/// </summary>
		[EnumMember(Value = "VENDING_SUCCESS")]
		VendingSuccess,

		/// <summary>
		/// Purchase failed because dispensing failed or jammed.
		/// </summary>
		[EnumMember(Value = "VENDING_FAILED")]
		VendingFailed,

		/// <summary>
		/// Vending backend not reachable (Pore value).
		/// </summary>
		[EnumMember(Value = "VENDING_OFFLINE")]
		VendingOffline
	}
}
