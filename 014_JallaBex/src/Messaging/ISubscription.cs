using System.Collections.Generic;
using System.ServiceModel;

namespace JallaBex.Messaging
{
	/// <summary>
	/// Receives the notifications of the topics it is subscribed to.
	/// </summary>
	[ServiceContract]
	public interface ISubscription
	{
		[OperationContract(IsOneWay = true)]
		void Notify(string topic, Dictionary<string, object> extras);
	}
}
