using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using log4net;

namespace JallaBex.Messaging
{
	public abstract class SimpleBroker : AbstractBroker<SimpleTopic>, IPublisher
	{
		#region NonPublic
		protected readonly log4net.ILog logger;

		public SimpleBroker()
		{
			logger = log4net.LogManager.GetLogger(this.GetType());
		}

		#endregion
		#region Public

		public void Publish(string topicName, Dictionary<string, object> extras)
		{
			var topic = GetTopic(topicName);

			// Sequential access because some subscribers may remove itself from the topic on closing
			var subscriptions = topic.Subscriptions.ToArray();
			for (var i = 0; i < subscriptions.Length; i++)
			{
				try
				{
					var subscription = subscriptions[i];
					subscription.Notify(topic.Name, extras);
				}
				catch (CommunicationObjectAbortedException)
				{
					// This exception occurs if the notification should go to the very own proxy
					// of a client! We do not need to raise that proxy!
				}
			}

			if (logger.IsVerboseEnabled())
				logger.VerboseFormat("Notified subscribers for topic '{0}'", topic.Name);
		}


		#endregion
		#region Property factory
		protected override SimpleTopic CreateTopic(string name)
		{
			return new SimpleTopic(name);
		}

		#endregion
	}
}
