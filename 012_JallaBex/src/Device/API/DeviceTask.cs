namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="DeviceTask" /> enum.
	/// </summary>
	public enum DeviceTask
	{
		/// <summary>
		///     An automatic check-in.
		/// </summary>
		AutomaticCheckin = 0,

		/// <summary>
		///     An automatic check-out.
		/// </summary>
		AutomaticCheckout = 1,

		/// <summary>
		///     An automatic check-in/check-out.
		/// </summary>
		AutomaticCheckinCheckout = 2,

		/// <summary>
		/// A manual check-in and check-out.
		/// </summary>
		ManualCheckinCheckout = 7,

		/// <summary>
		///     An area entrance control.
		/// </summary>
		AreaEntranceControl = 4,

		/// <summary>
		///     An area exit control.
		/// </summary>
		AreaExitControl = 5,

		/// <summary>
		///     An area entrance/exit control.
		/// </summary>
		AreaEntranceExitControl = 6,

		/// <summary>
		///     An external entrance control.
		/// </summary>
		ExternalEntranceControl = 14,

		/// <summary>
		///     An external exit control.
		/// </summary>
		ExternalExitControl = 15,

		/// <summary>
		///     An external entrance/exit control.
		/// </summary>
		ExternalEntranceExitControl = 16,

		/// <summary>
		///     A car park entrance control.
		/// </summary>
		CarParkEntranceControl = 18,

		/// <summary>
		///     A car park entrance control.
		/// </summary>
		CarParkExitControl = 19,

		/// <summary>
		///     A car park entrance/exit control.
		/// </summary>
		CarParkEntranceExitControl = 20,

		/// <summary>
		///     A car park display.
		/// </summary>
		CarParkDisplay = 21,

		/// <summary>
		///     An employee time tracking start.
		/// </summary>
		EmployeeTimeTrackingStart = 22,

		/// <summary>
		///     An employee time tracking stop.
		/// </summary>
		EmployeeTimeTrackingStop = 23,

		/// <summary>
		///     An employee time tracking start/stop.
		/// </summary>
		EmployeeTimeTrackingStartStop = 24,

		/// <summary>
		///     A cash drawer operator.
		/// </summary>
		CashDrawerOpener = 25,

		/// <summary>
		/// A cash management.
		/// </summary>
		CashManagement = 26,

		/// <summary>
		///     Determines a time based equipment usage.
		/// </summary>
		TimeBasedEquipmentUsage = 8,

		/// <summary>
		///     Determines an equipment usage.
		/// </summary>
		EquipmentUsage = 9,

		/// <summary>
		///     Determines a dispenser.
		/// </summary>
		Dispenser = 3,

		/// <summary>
		///     Determines a vending.
		/// </summary>
		Vending = 10,

		/// <summary>
		///     Determines a third party software.
		/// </summary>
		ThirdPartySoftware = 17,

		/// <summary>
		///     A vending terminal that checks the card and lets the product be chosen at the machine.
		/// </summary>
		CheckEntrance = 27,

		/// <summary>
		///     Hands out a benefit as a ticket.
		/// </summary>
		Ticketing = 28,

		/// <summary>
		///     The unknown state of the device model field. If the client
		///     sends his own version of the device manager (with later versions
		///     maybe new identifiers).
		/// </summary>
		Unknown = -1
	}
}
