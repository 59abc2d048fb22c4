/*
 * Builds WCF client proxies and service hosts from a binding and a migration behavior that
 * subclasses supply, and tracks everything it opens so that Dispose can close it. A client is a
 * Castle interface proxy with no target. Each call reaches a BaseProxy interceptor, which creates
 * the real WCF channel on first use and forwards the call to it. When a service operation fails,
 * synchronously or in its returned task, the interceptor replaces the channel with a new one.
 * Hosts get logging and namespace-migration behaviors and run the single service object they were
 * given.
 */
using log4net;
using Castle.DynamicProxy;
using JallaBex.Logging;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using System.Xml;

namespace JallaBex.Channels {
	public abstract class ServiceProvider : IDisposable {
		/// <summary>
		/// Interceptor for request/reply contracts. Each channel it builds gets a new
		/// ChannelFactory with the logging behavior, plus the migration behavior when one was
		/// supplied.
		/// </summary>
		public class ClientProxy<TChannel> : BaseProxy<TChannel> where TChannel : class {
			internal ClientProxy(
				Binding binding,
				EndpointAddress remoteAddress,
				ILog logger,
				IEndpointBehavior migrationBehavior
			) : base(binding, remoteAddress, logger, migrationBehavior) {
			}

			protected override TChannel CreateChannel() {
				var factory = new ChannelFactory<TChannel>(binding, remoteAddress);
				factory.Endpoint.EndpointBehaviors.Add(new LoggingEndpointBehavior(logger));
				if (migrationBehavior != null) {
					factory.Endpoint.EndpointBehaviors.Add(migrationBehavior);
				}
				return factory.CreateChannel();
			}
		}

		/// <summary>
		/// Same as ClientProxy, but it builds a DuplexChannelFactory so that callbacks from the
		/// service reach the object wrapped in the stored InstanceContext.
		/// </summary>
		public class DuplexClientProxy<TChannel> : BaseProxy<TChannel> where TChannel : class {
			private readonly InstanceContext context;

			internal DuplexClientProxy(
				InstanceContext context,
				Binding binding,
				EndpointAddress remoteAddress,
				ILog logger,
				IEndpointBehavior migrationBehavior
			) : base(binding, remoteAddress, logger, migrationBehavior) {
				this.context = context;
			}

			protected override TChannel CreateChannel() {
				var factory = new DuplexChannelFactory<TChannel>(context, binding, remoteAddress);
				factory.Endpoint.EndpointBehaviors.Add(new LoggingEndpointBehavior(logger));
				if (migrationBehavior != null) {
					factory.Endpoint.EndpointBehaviors.Add(migrationBehavior);
				}
				return factory.CreateChannel();
			}
		}

		/// <summary>
		/// Castle interceptor that turns calls on the generated proxy into calls on one lazily
		/// created channel.
		/// </summary>
		public abstract class BaseProxy<TChannel> : IInterceptor where TChannel : class {
			protected readonly ILog logger;
			protected readonly Binding binding;
			protected readonly EndpointAddress remoteAddress;
			protected readonly IEndpointBehavior migrationBehavior;
			/// <summary>
			/// Holds the current channel. It stays null until the first intercepted call, and
			/// Recover swaps in a new instance.
			/// </summary>
			protected TChannel client;

			protected abstract TChannel CreateChannel();

			protected BaseProxy(
				Binding binding,
				EndpointAddress remoteAddress,
				ILog logger,
				IEndpointBehavior migrationBehavior
			) {
				this.logger = logger;
				this.binding = binding;
				this.remoteAddress = remoteAddress;
				this.migrationBehavior = migrationBehavior;
			}

			public void Intercept(IInvocation invocation) {
				invocation.ReturnValue = Invoke(invocation);
			}

			/// <summary>
			/// Calls to IChannel.Channel return the raw channel. Every other call, including
			/// ICommunicationObject members such as Open and State, is run by reflection on the
			/// current channel.
			/// </summary>
			public object Invoke(IInvocation invocationInfo) {
				var method = invocationInfo.Method;
				if (client == null) {
					client = CreateChannel();
				}
				var channel = (IClientChannel)client;
				// This lets GetOperationContextScope reach the real channel behind the proxy.
				if (method.DeclaringType == typeof(IChannel) && method == method.DeclaringType.GetProperty("Channel").GetGetMethod()) {
					return channel;
				}
				var parameters = method.GetParameters();
				// A parameter marked with OperationTimeoutAttribute supplies a TimeSpan for this
				// call. The value is set on the channel, so it stays in force for later calls on
				// that same channel.
				foreach (var parameter in parameters) {
					parameter.WithCustomAttribute<OperationTimeoutAttribute>(
						(attribute) => {
							var timeout = invocationInfo.Arguments[parameter.Position];
							if (timeout != null) {
								channel.OperationTimeout = (TimeSpan)timeout;
							}
						}
					);
				}
				try {
					var result = method.Invoke(client, invocationInfo.Arguments);
					// For a service operation that returns Task or Task<T>, dynamic dispatch picks
					// the matching InvokeAsync overload. Faults raised later inside the task then
					// also trigger recovery.
					if (method.DeclaringType == typeof(TChannel) && typeof(Task).IsAssignableFrom(method.ReturnType)) {
						return InvokeAsync((dynamic)result);
					}
					return result;
				}
				catch (Exception exception) {
					// Recovery happens only for failures of contract operations, not for failures
					// of ICommunicationObject or IChannel calls.
					if (method.DeclaringType == typeof(TChannel)) {
						Recover();
					}
					// Reflection wraps the channel's exception, so it is unwrapped before the
					// caller sees it. A ProtocolException is then rebuilt as a FaultException from
					// the response body.
					if (exception is TargetInvocationException) {
						exception = exception.InnerException;
					}
					if (exception is ProtocolException) {
						exception = TranslateMessageFault(exception);
					}
					throw exception;
				}
			}

			/// <summary>
			/// Wraps a returned task. If the awaited task fails, the channel is replaced and the
			/// original exception is rethrown.
			/// </summary>
			private async Task InvokeAsync(Task task) {
				try {
					await task;
				}
				catch {
					Recover();
					throw;
				}
			}

			private async Task<T> InvokeAsync<T>(Task<T> task) {
				try {
					return await task;
				} catch {
					Recover();
					throw;
				}
			}

			/// <summary>
			/// Aborts the old channel, then creates and opens a fresh one through CreateChannel, so
			/// the next call uses a working channel.
			/// </summary>
			private void Recover() {
				((IClientChannel)client).Abort();
				((ICommunicationObject)(IClientChannel)client).Close();
				client = CreateChannel();
				((ICommunicationObject)(IClientChannel)client).Open();
			}

			/// <summary>
			/// Reads the HTTP error response as a SOAP message in the binding's message version and
			/// turns it into a FaultException. Any exception thrown while doing this is returned in
			/// place of the fault.
			/// </summary>
			private Exception TranslateMessageFault(Exception excpetion) {
				try {
					var webException = excpetion.InnerException as WebException;
					using (var stream = webException.Response.GetResponseStream()) {
						using (var reader = XmlReader.Create(stream)) {
							using (var message = Message.CreateMessage(reader, int.MaxValue, binding.MessageVersion)) {
								return new FaultException(MessageFault.CreateFault(message, int.MaxValue));
							}
						}
					}
				} catch (Exception exception) {
					return exception;
				}
			}
		}

		/// <summary>
		/// Extra interface implemented by every generated proxy. Its getter is answered by the
		/// interceptor instead of being forwarded.
		/// </summary>
		public interface IChannel {
			object Channel { get; }
		}

		protected readonly ILog logger;

		private static readonly ProxyGenerator proxyGenerator = new ProxyGenerator();

		/// <summary>
		/// Proxies are recorded here only after Open succeeds, so Dispose closes just the ones that
		/// opened.
		/// </summary>
		private readonly List<ICommunicationObject> clientChannels = new List<ICommunicationObject>();
		private readonly List<ServiceHost> serviceHosts = new List<ServiceHost>();

		public ServiceProvider() {
			logger = LogManager.GetLogger(GetType());
		}

		/// <summary>
		/// Hosts are closed before client proxies. Both lists are then emptied, so a second Dispose
		/// finds nothing to close.
		/// </summary>
		public void Dispose() {
			foreach (ServiceHost host in serviceHosts) {
				Support.Try.Catch<Exception>(() => Close(host));
			}
			foreach (ICommunicationObject channel in clientChannels) {
				Support.Try.Catch<Exception>(() => Close(channel));
			}
			serviceHosts.Clear();
			clientChannels.Clear();
			GC.SuppressFinalize(this);
		}

		public virtual T CreateClient<T>(string address) where T : class {
			return CreateClient<T>(new EndpointAddress(address));
		}

		public virtual T CreateClient<T>(Uri uri) where T : class {
			return CreateClient<T>(new EndpointAddress(uri));
		}

		public virtual T CreateClient<T>(EndpointAddress address) where T : class {
			// The factory runs once per client, so each proxy gets its own binding and migration
			// behavior instance.
			return CreateClient<T>(() => new ClientProxy<T>(CreateBinding(), address, logger, CreateMigrationBehavior()));
		}

		public virtual T CreateDuplexClient<T>(string address, object callback) where T : class {
			return CreateDuplexClient<T>(new EndpointAddress(address), callback);
		}

		public virtual T CreateDuplexClient<T>(Uri uri, object callback) where T : class {
			return CreateDuplexClient<T>(new EndpointAddress(uri), callback);
		}

		public virtual T CreateDuplexClient<T>(EndpointAddress address, object callback) where T : class {
			Func<IInterceptor> interceptorFactory = () => new DuplexClientProxy<T>(
				new InstanceContext(callback),
				CreateBinding(),
				address,
				logger,
				CreateMigrationBehavior()
			);
			return CreateClient<T>(interceptorFactory);
		}

		private T CreateClient<T>(Func<IInterceptor> interceptorFactory) {
			// The proxy implements T, ICommunicationObject and IChannel, and all three route to
			// the same interceptor. Opening it creates and opens the underlying channel
			// immediately.
			var proxy = (T)proxyGenerator.CreateInterfaceProxyWithoutTarget(typeof(T), new[] { typeof(ICommunicationObject), typeof(IChannel) }, interceptorFactory());
			Open((ICommunicationObject)proxy);
			return proxy;
		}

		/// <summary>
		/// The proxy passed in must be one created by this class, since the cast to IChannel relies
		/// on the extra interface.
		/// </summary>
		public OperationContextScope GetOperationContextScope<T>(T proxy) where T : class {
			var channel = ((IChannel)proxy).Channel;
			return new OperationContextScope((IContextChannel)channel);
		}

		public virtual ServiceHost StartHost(
			string address,
			object serviceInstance,
			Action<ServiceHost, Binding> addServiceEndpoints
		) {
			return StartHost(new Uri(address), serviceInstance, addServiceEndpoints);
		}

		public virtual ServiceHost StartHost(
			Uri address,
			object serviceInstance,
			Action<ServiceHost, Binding> addServiceEndpoints
		) {
			var host = CreateHost(serviceInstance, address);
			host.Description.Behaviors.Add(new LoggingServiceBehavior(logger));
			host.Description.Behaviors.Add(new NamespaceMigrationBehavior());
			// The caller adds endpoints using a binding from CreateBinding. This happens before
			// Open, because endpoints cannot be added after the host opens.
			addServiceEndpoints(host, CreateBinding());
			Open(host);
			return host;
		}

		protected virtual ServiceHost CreateHost(
			object serviceInstance,
			Uri address
		) {
			var host = new ServiceHost(serviceInstance, address);
			// A host built around one service object needs InstanceContextMode.Single, so the
			// service behavior is set to it before the host is opened.
			var behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
			behavior.InstanceContextMode = InstanceContextMode.Single;
			return host;
		}

		/// <summary>
		/// The host is tracked only if Open succeeds.
		/// </summary>
		private void Open(ServiceHost serviceHost) {
			serviceHost.Open();
			serviceHosts.Add(serviceHost);
		}

		public void Close(ServiceHost serviceHost) {
			serviceHost.Close();
		}

		private void Open(ICommunicationObject channel) {
			channel.Open();
			clientChannels.Add(channel);
		}

		public void Close(ICommunicationObject channel) {
			// A faulted WCF object cannot be closed gracefully, so it is aborted. Objects that are
			// already closed are left alone.
			if (channel.State == CommunicationState.Faulted) {
				channel.Abort();
			} else if (channel.State != CommunicationState.Closed) {
				channel.Close();
			}
		}

		protected abstract Binding CreateBinding();
		protected abstract NamespaceMigrationBehavior CreateMigrationBehavior();
	}
}
