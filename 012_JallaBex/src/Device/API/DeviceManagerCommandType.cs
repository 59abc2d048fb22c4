namespace JallaBex.Device.API
{
	/// <summary>
	///     The <see cref="DeviceManagerCommandType" /> enum.
	/// </summary>
	public enum DeviceManagerCommandType
	{
		/// <summary>
		///     Read
		/// </summary>
		Read = 3,

		/// <summary>
		///     Write
		/// </summary>
		Write = 1,

		/// <summary>
		///     Reload configuration.
		/// </summary>
		ReloadConfiguration = 0,

		/// <summary>
		///     Read logging configuration.
		/// </summary>
		ReadLoggingConfiguration = 30,

		/// <summary>
		///     Update logging configuration.
		/// </summary>
		UpdateLoggingConfiguration = 29,

		/// <summary>
		///     Update device status.
		/// </summary>
		UpdateDeviceStatus = 14,

		/// <summary>
		///     Update application.
		/// </summary>
		UpdateApplication = 2,

		/// <summary>
		///     Upload the logs.
		/// </summary>
		UploadLogs = 7,

		/// <summary>
		///     Initialize device.
		/// </summary>
		InitializeDevice = 6,

		/// <summary>
		///     Reconnect to device..
		/// </summary>
		ReconnectDevice = 13,

		/// <summary>
		///     Read master key.
		/// </summary>
		ReadMasterKey = 11,

		/// <summary>
		///     Update benefits.
		/// </summary>
		UpdateBenefits = 4,

		/// <summary>
		///     Update benefit usages.
		/// </summary>
		UpdateBenefitUsages = 18,

		/// <summary>
		///     Update locker cards.
		/// </summary>
		UpdateLockerCards = 21,

		/// <summary>
		///     Reads and uploads SmartXChange bookings.
		/// </summary>
		SmartXChangeDownload = 27,

		/// <summary>
		///     Writes SmartXChange bookings.
		/// </summary>
		SmartXChangeUpload = 28,

		/// <summary>
		///     Sync onfit device.
		/// </summary>
		SyncOnfitDevice = 12,

		/// <summary>
		///     Open cash drawer.
		/// </summary>
		OpenCashDrawer = 20,

		/// <summary>
		///     Start vending.
		/// </summary>
		StartVending = 22,

		/// <summary>
		/// Display text.
		/// </summary>
		DisplayText = 25,

		/// <summary>
		///     Read EID.
		/// </summary>
		ReadEid = 24,

		/// <summary>
		/// T-Max manager: Read status.
		/// </summary>
		TMaxManagerReadStatus = 31,

		/// <summary>
		/// T-Max manager: Start session.
		/// </summary>
		TMaxManagerStartSession = 32,

		/// <summary>
		/// T-Max manager: Reset dirty.
		/// </summary>
		TMaxManagerResetDirty = 33,

		/// <summary>
		///     Read locker info.
		/// </summary>
		ReadLockerInfo = 8,

		/// <summary>
		///     Write locker info.
		/// </summary>
		WriteLockerInfo = 9,

		/// <summary>
		///     Reset locker info.
		/// </summary>
		ResetLockerInfo = 10,

		/// <summary>
		///     Activate relay
		/// </summary>
		ActivateRelay = 15,

		/// <summary>
		///     Read relay info.
		/// </summary>
		ReadRelayInfo = 23,

		/// <summary>
		/// Event checkin.
		/// </summary>
		EventCheckin = 16,

		/// <summary>
		/// Event checkout.
		/// </summary>
		EventCheckout = 17
	}
}
