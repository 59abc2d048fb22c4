using System.ServiceModel;

namespace JallaBex.Messaging
{
	/// <summary>
	/// Subscribes the caller's callback channel (an ISubscription) to a topic.
	/// </summary>
	[ServiceContract(CallbackContract = typeof(ISubscription))]
	public interface ISubscriber
	{
		[OperationContract]
		void Subscribe(string topicName);

		[OperationContract]
		void Unsubscribe(string topicName);
	}
}
