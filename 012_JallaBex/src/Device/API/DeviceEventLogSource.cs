namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="DeviceEventLogSource" /> /> enum.
	/// </summary>
	public enum DeviceEventLogSource
	{
		/// <summary>
		///     Identification task.
		/// </summary>
		Identification,

		/// <summary>
		///     Checkin task.
		/// </summary>
		Checkin,

		/// <summary>
		///     Checkout task.
		/// </summary>
		Checkout,

		/// <summary>
		///     Area entrance control task.
		/// </summary>
		AreaEntrance,

		/// <summary>
		///     Area exit control task.
		/// </summary>
		AreaExit,

		/// <summary>
		///     Benefit usage task.
		/// </summary>
		BenefitUsage,

		/// <summary>
		///     Product consumption.
		/// </summary>
		ProductConsume,

		/// <summary>
		///     Weighing task.
		/// </summary>
		Weighing,

		/// <summary>
		///     Car park entrance.
		/// </summary>
		CarParkEntrance,

		/// <summary>
		///     Car park exit.
		/// </summary>
		CarParkExit,

		/// <summary>
		///     Time tracking start of an employee.
		/// </summary>
		TimeTrackingStart,

		/// <summary>
		///     Time tracking stop of an employee.
		/// </summary>
		TimeTrackingStop,

		/// <summary>
		///     Loocker manipulation.
		/// </summary>
		Locker,

		/// <summary>
		///     Master key manipulation.
		/// </summary>
		MasterKey,

		/// <summary>
		///     Event source that identifies device manager events.
		/// </summary>
		DeviceManager
	}
}
