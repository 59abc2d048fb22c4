/*
 * Base types for the named topics a broker manages, built in three layers. BaseTopic checks and
 * stores the name and creates a logger. BaseTopic<TSubscription> adds a subscription list, and
 * BaseTopic<TSubscription, TPublication> adds a publication list. Derived classes decide how items
 * are added and removed, but Subscriptions and Publications return the live lists, so callers can
 * also change them directly.
 */
using System;
using System.Collections.Generic;

namespace JallaBex.Messaging
{
	public abstract class BaseTopic
	{
		#region NonPublic
		protected readonly log4net.ILog logger;

		private readonly string name;

		public BaseTopic(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("The parameter 'name' must not be null or empty.", "name");
			}

			// GetType returns the runtime subclass, so log entries carry the concrete topic's type
			// name.
			logger = log4net.LogManager.GetLogger(this.GetType());
			this.name = name;
		}

		#endregion
		#region Public

		public string Name { get { return name; } }

		#endregion
	}

	public abstract class BaseTopic<TSubscription> : BaseTopic
	{
		#region NonPublic
		protected readonly List<TSubscription> subscriptions = new List<TSubscription>();

		public BaseTopic(string name)
			: base(name)
		{
		}

		#endregion
		#region Public

		public IList<TSubscription> Subscriptions { get { return subscriptions; } }

		public abstract void AddSubscription(TSubscription subscription);
		public abstract void RemoveSubscription(TSubscription subscription);
		#endregion
	}

	public abstract class BaseTopic<TSubscription, TPublication> : BaseTopic<TSubscription>
	{
		#region NonPublic
		protected readonly List<TPublication> publications = new List<TPublication>();

		public BaseTopic(string name)
			: base(name)
		{
		}

		#endregion
		#region Public

		public IList<TPublication> Publications
		{
			get { return publications; }
		}

		public abstract void AddPublication(TPublication publication);
		public abstract void RemovePublication(TPublication publication);
		#endregion
	}
}
