using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
	/// <summary>
	/// The RFID card segment type.
	/// </summary>
	public enum DeviceDataCarrierSegmentType
	{
		/// <summary>
		/// Locker segment type for Burg.
		/// </summary>
		[EnumMember(Value = "LOCKER_SEGMENT_BURG")]
		LockerSegmentBurg,

		/// <summary>
		/// Locker segment type for FEIG.
		/// </summary>
		[EnumMember(Value = "LOCKER_SEGMENT_FEIG_MEGALOCK_L")]
		LockerSegmentFeigMegalockL,

		/// <summary>
		/// Locker segment type for FEIG.
		/// </summary>
		[EnumMember(Value = "LOCKER_SEGMENT_FEIG_MEGALOCK_S")]
		LockerSegmentFeigMegalockS,

		/// <summary>
		/// Locker segment type for Pelnorex.
		/// </summary>
		[EnumMember(Value = "LOCKER_SEGMENT_PELNOREX")]
		LockerSegmentPelnorex
	}
}
