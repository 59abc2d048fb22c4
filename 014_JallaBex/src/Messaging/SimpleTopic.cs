/*
 * Topic holding ISubscription objects in the inherited list. Adding always appends, even
 * duplicates, and removing drops one occurrence, logging only when something was removed.
 */
using log4net;

namespace JallaBex.Messaging
{
	public class SimpleTopic : BaseTopic<ISubscription>
	{
		public SimpleTopic(string name)
			: base(name)
		{
		}

		public override void AddSubscription(ISubscription subscription)
		{
			subscriptions.Add(subscription);

			if (logger.IsVerboseEnabled())
				logger.VerboseFormat("Added subscription to topic '{0}'", Name);
		}

		public override void RemoveSubscription(ISubscription subscription)
		{
			if (subscriptions.Remove(subscription) && logger.IsVerboseEnabled())
				logger.VerboseFormat("Removed subscription from topic '{0}'", Name);
		}
	}
}
