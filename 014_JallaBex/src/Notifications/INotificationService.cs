using System;
using System.ServiceModel;

namespace JallaBex.Notifications
{
	/// <summary>
	/// Clients connect under their id and get the notifications through their callback channel.
	/// </summary>
	[ServiceContract(CallbackContract = typeof(INotificationCallback))]
	public interface INotificationService
	{
		[OperationContract]
		void Connect(string clientId);

		[OperationContract]
		void Disconnect(string clientId);

		/// <summary>
		/// Not an operation: connects this service to an upstream one, whose notifications it
		/// relays. The factory gets the callback object and returns the connected upstream client.
		/// </summary>
		void Register(Func<object, INotificationService> factory);
	}

	/// <summary>
	/// The callback of a connected client.
	/// </summary>
	[ServiceContract]
	public interface INotificationCallback
	{
		[OperationContract(IsOneWay = true)]
		void Show(Notification notification);
	}
}
