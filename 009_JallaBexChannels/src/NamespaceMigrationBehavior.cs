using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace JallaBex.Channels {
	/// <summary>
	/// The hook for moving messages of an older contract namespace; the current contracts need no
	/// change, so it passes every message through.
	/// </summary>
	public class NamespaceMigrationBehavior : IEndpointBehavior, IServiceBehavior {
		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {
		}

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) {
		}

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
		}

		public void Validate(ServiceEndpoint endpoint) {
		}

		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) {
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
		}

		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
		}
	}
}
