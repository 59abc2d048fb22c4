using LightInject;

namespace JallaBex.Support
{
	public static class ServiceRegistryExtensions
	{
		/// <summary>
		/// Registers one implementation under two service types: both resolve to the instance
		/// the lifetime gives for the implementation.
		/// </summary>
		public static IServiceRegistry RegisterMultiple<TService1, TService2, TImplementation>(this IServiceRegistry registry, ILifetime lifetime)
			where TImplementation : TService1, TService2
		{
			registry.Register<TImplementation>(lifetime);
			registry.Register<TService1>(factory => factory.GetInstance<TImplementation>());
			return registry.Register<TService2>(factory => factory.GetInstance<TImplementation>());
		}
	}
}
