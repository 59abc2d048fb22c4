namespace JallaBex.Messaging
{
	public class LocalSubscriber : ISubscriber
	{
		#region Constructors

		public LocalSubscriber(MessageBroker broker, ISubscription subscription)
		{
			this.broker = broker;
			this.subscription = subscription;
		}

		#endregion

		#region ISubscriber

		/// <summary>
		/// Subscribe to an topic.
		/// </summary>
		/// <param name="topicName">The name of the Topic.</param>
		public void Subscribe(string topicName)
		{
			// Local clients subscribe on the broker with a fixed subscription instead of a WCF
			// callback channel.
			broker.Subscribe(topicName, subscription);
		}
		/// <summary>
		/// Unsubscribe to an topic.
		/// </summary>
		/// <param name="topicName">The name of the Topic.</param>
		public void Unsubscribe(string topicName)
		{
			broker.Unsubscribe(topicName, subscription);
		}

		#endregion

		#region Fields

		private readonly MessageBroker broker;
		private readonly ISubscription subscription;

		#endregion

	}
}
