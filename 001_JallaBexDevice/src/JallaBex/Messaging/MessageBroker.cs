using System.ServiceModel;

namespace JallaBex.Messaging
{
	public class MessageBroker : SimpleBroker, ISubscriber
	{
		#region ISubscriber

		/// <summary>
		/// Subscribe to an topic.
		/// </summary>
		/// <param name="topicName">The name of the Topic.</param>
		public void Subscribe(string topicName)
		{
			// The caller's WCF duplex callback channel acts as the subscription, so this overload
			// works only inside a service operation.
			var callback = OperationContext.Current.GetCallbackChannel<ISubscription>();
			Subscribe(topicName, callback);
		}

		internal void Subscribe(string topicName, ISubscription subscription)
		{
			// The cast assumes GetTopic returns a BaseTopic of ISubscription and throws otherwise.
			var topicImpl = (BaseTopic<ISubscription>)GetTopic(topicName);
			topicImpl.AddSubscription(subscription);
		}

		/// <summary>
		/// Unsubscribe to an topic.
		/// </summary>
		/// <param name="topicName">The name of the Topic.</param>
		public void Unsubscribe(string topicName)
		{
			// The callback channel must match the one used on Subscribe for RemoveSubscription to
			// find it.
			var callback = OperationContext.Current.GetCallbackChannel<ISubscription>();
			Unsubscribe(topicName, callback);
		}

		internal void Unsubscribe(string topicName, ISubscription subscription)
		{
			var topicImpl = (BaseTopic<ISubscription>)GetTopic(topicName);
			topicImpl.RemoveSubscription(subscription);
		}
		#endregion
	}
}
