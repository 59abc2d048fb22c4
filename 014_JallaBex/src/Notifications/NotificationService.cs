using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace JallaBex.Notifications
{
	/// <summary>
	/// Keeps the callback channel of each connected client and relays every notification it gets,
	/// from its upstream service or a local caller of Show, to all of them.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class NotificationService : INotificationService, INotificationCallback
	{
		private readonly Dictionary<string, INotificationCallback> clients = new Dictionary<string, INotificationCallback>();
		private INotificationService upstream;

		public void Connect(string clientId)
		{
			var callback = OperationContext.Current.GetCallbackChannel<INotificationCallback>();
			lock (clients)
				clients[clientId] = callback;
		}

		public void Disconnect(string clientId)
		{
			lock (clients)
				clients.Remove(clientId);
		}

		public void Register(Func<object, INotificationService> factory)
		{
			upstream = factory(this);
		}

		public void Show(Notification notification)
		{
			KeyValuePair<string, INotificationCallback>[] targets;
			lock (clients)
				targets = clients.ToArray();

			// A client whose channel fails is dropped; it connects again when it comes back.
			foreach (var target in targets)
				Try.Catch<Exception>(() => target.Value.Show(notification), e => Disconnect(target.Key));
		}
	}
}
