using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace JallaBex.Channels {
	/// <summary>
	/// A provider for this machine's named pipes. Relative addresses such as "/Crash" are joined to
	/// the base url. Hosts listen on the base url and on the fallback url; clients connect to the
	/// fallback url only when UseFallbackUrlForClient is true.
	/// </summary>
	public abstract class LocalServiceProvider : ServiceProvider {
		private readonly string url;
		private readonly string fallbackUrl;

		protected LocalServiceProvider(string url, string fallbackUrl) {
			this.url = url;
			this.fallbackUrl = fallbackUrl;
		}

		protected virtual bool UseFallbackUrlForClient {
			get { return true; }
		}

		public override T CreateClient<T>(string address) {
			return base.CreateClient<T>(Join(UseFallbackUrlForClient ? fallbackUrl : url, address));
		}

		public override T CreateDuplexClient<T>(string address, object callback) {
			return base.CreateDuplexClient<T>(Join(UseFallbackUrlForClient ? fallbackUrl : url, address), callback);
		}

		public override ServiceHost StartHost(string address, object serviceInstance, Action<ServiceHost, Binding> addServiceEndpoints) {
			var host = base.StartHost(Join(url, address), serviceInstance, addServiceEndpoints);
			try {
				base.StartHost(Join(fallbackUrl, address), serviceInstance, addServiceEndpoints);
			} catch (Exception ex) {
				logger.Warn($"Unable to host '{address}' on the fallback url!", ex);
			}
			return host;
		}

		protected override Binding CreateBinding() {
			return new NetNamedPipeBinding();
		}

		private static string Join(string baseUrl, string address) {
			return baseUrl.TrimEnd('/') + "/" + address.TrimStart('/');
		}
	}
}
