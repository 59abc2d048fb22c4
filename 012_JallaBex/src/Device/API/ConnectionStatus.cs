using System;

namespace JallaBex.Device.API
{
	/// <summary>
	/// Enum for the different connection status.
	/// </summary>
	public enum ConnectionStatus
	{
		/// <summary>
		/// Unknown status.
		/// </summary>
		Unknown = -1, 

		/// <summary>
		/// Online.
		/// </summary>
		Online = 0, 

		/// <summary>
		/// Offline.
		/// </summary>
		Offline = 1
	}
}
