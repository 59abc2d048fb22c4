/*
 * An action offered with a notification that also acts as a subscription: Notify ignores the topic
 * and extras and just runs the handler. Only the id and text are serialized, so a deserialized
 * instance has no handler. If no id is given, the constructor generates a new GUID string.
 */
using JallaBex.Messaging;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Notifications
{
	[DataContract(Namespace = "http://schemas.devicemanager.com/commons")]
	public class NotificationAction : ISubscription
	{
		[DataMember] private readonly string id; // Read only

		private readonly Action handler; // Does not need to be serialized

		public NotificationAction(string text, Action handler)
			: this(Guid.NewGuid().ToString(), text, handler)
		{
		}

		public NotificationAction(string id, string text, Action handler)
		{
			this.id = id;
			this.handler = handler;

			Text = text;
		}

		public string Id
		{
			get { return id; }
		}

		public Action Handler
		{
			get { return handler; }
		}

		[DataMember] public string Text { get; set; }

		public void Notify(string topic, Dictionary<string, object> extras)
		{
			handler();
		}
	}
}
