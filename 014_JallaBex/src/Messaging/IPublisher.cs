using System.Collections.Generic;
using System.ServiceModel;

namespace JallaBex.Messaging
{
	/// <summary>
	/// Publishes a topic with its extras to every subscription of that topic.
	/// </summary>
	[ServiceContract]
	public interface IPublisher
	{
		[OperationContract(IsOneWay = true)]
		void Publish(string topicName, Dictionary<string, object> extras);
	}
}
