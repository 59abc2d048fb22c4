using System;
using System.ServiceModel;

namespace JallaBex.Device.Manager
{
	/// <summary>
	///     The device manager service contract.
	/// </summary>
	[ServiceContract]
	public interface IDeviceManager : IDisposable
	{
		#region Methods

		/// <summary>
		///     Updtates the configuration.
		/// </summary>
		[OperationContract]
		bool UpdateConfiguration();

		/// <summary>
		///     Updtates the identifer.
		/// </summary>
		[OperationContract]
		bool UpdateIdentifier();

		/// <summary>
		///     Start the service.
		/// </summary>
		[OperationContract]
		void Start();

		/// <summary>
		///     Stop the service.
		/// </summary>
		[OperationContract]
		void Stop();

		/// <summary>
		///     Restart the service.
		/// </summary>
		[OperationContract]
		void Restart();

		#endregion
	}
}
