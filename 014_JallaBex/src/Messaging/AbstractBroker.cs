using System;
using System.Collections.Generic;

namespace JallaBex.Messaging
{
	/// <summary>
	/// Represents a broker object that operates on a set of topics.
	/// </summary>
	/// <typeparam name="TTopic">Type of the managed topics.</typeparam>
	public abstract class AbstractBroker<TTopic>
		where TTopic : BaseTopic
	{
		#region NonPublic

		/// <summary>
		/// Internal storage for the managed topics.
		/// </summary>
		protected readonly Dictionary<string, TTopic> topics = new Dictionary<string, TTopic>();

		protected AbstractBroker()
		{
		}

		/// <summary>
		/// Creates a new topic if it does not already exist.
		/// </summary>
		/// <param name="name">The name of the topic to lookup or create.</param>
		/// <returns>Returns the topic.</returns>
		protected TTopic GetTopic(string name)
		{
			// Looking up an unknown name creates and stores a topic, so publishing to a new name
			// registers it. The dictionary is unsynchronized, and a null name throws.
			if (topics.ContainsKey(name))
			{
				return topics[name];
			}

			var topic = CreateTopic(name);
			topics.Add(name, topic);

			return topic;
		}

		/// <summary>
		/// Abstract factory method that creates a suitable topic.
		/// </summary>
		protected abstract TTopic CreateTopic(string name);
		#endregion
	}
}
