using log4net;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace JallaBex.Channels {
	/// <summary>
	/// Logs each request and reply of a client endpoint at Verbose level.
	/// </summary>
	public class LoggingEndpointBehavior : IEndpointBehavior {
		private readonly ILog logger;

		public LoggingEndpointBehavior(ILog logger) {
			this.logger = logger;
		}

		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {
		}

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) {
			clientRuntime.MessageInspectors.Add(new LoggingMessageInspector(logger));
		}

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
		}

		public void Validate(ServiceEndpoint endpoint) {
		}
	}

	/// <summary>
	/// Logs each request and reply of every endpoint of a host at Verbose level.
	/// </summary>
	public class LoggingServiceBehavior : IServiceBehavior {
		private readonly ILog logger;

		public LoggingServiceBehavior(ILog logger) {
			this.logger = logger;
		}

		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) {
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
			foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers) {
				foreach (var endpointDispatcher in channelDispatcher.Endpoints) {
					endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new LoggingMessageInspector(logger));
				}
			}
		}

		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
		}
	}

	internal class LoggingMessageInspector : IClientMessageInspector, IDispatchMessageInspector {
		private readonly ILog logger;

		internal LoggingMessageInspector(ILog logger) {
			this.logger = logger;
		}

		public object BeforeSendRequest(ref Message request, IClientChannel channel) {
			if (logger.IsVerboseEnabled())
				logger.VerboseFormat(">> {0} {1}", channel.RemoteAddress, request.Headers.Action);
			return null;
		}

		public void AfterReceiveReply(ref Message reply, object correlationState) {
			if (logger.IsVerboseEnabled())
				logger.VerboseFormat("<< {0}", reply.Headers.Action);
		}

		public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext) {
			if (logger.IsVerboseEnabled())
				logger.VerboseFormat("<< {0}", request.Headers.Action);
			return null;
		}

		public void BeforeSendReply(ref Message reply, object correlationState) {
			if (logger.IsVerboseEnabled() && reply != null)
				logger.VerboseFormat(">> {0}", reply.Headers.Action);
		}
	}
}
