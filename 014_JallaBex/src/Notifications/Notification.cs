/*
 * Data contract for a notification with a title, message, icon and actions. The id is set once in
 * the constructor and serialized through its private field, since Id has no setter.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Notifications
{
	[DataContract(Namespace = "http://schemas.devicemanager.com/commons")]
	public class Notification
	{
		[DataMember] private readonly string id; // Read only

		public Notification(string id)
		{
			this.id = id;
		}

		public string Id
		{
			get { return id; }
		}

		[DataMember] public string Title { get; set; }

		[DataMember] public string Message { get; set; }

		[DataMember] public string Icon { get; set; }

		[DataMember] public List<NotificationAction> Actions { get; set; }
	}
}
