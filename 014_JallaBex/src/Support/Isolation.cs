/*
 * Runs an action against an instance of T created inside a new AppDomain, then unloads that
 * domain. Isolated<T> creates the domain and the instance, and configures a
 * CrossDomainConfigurator with a CrossDomainAppender and the current root log level. Its Dispose
 * unloads the domain. The using block makes the unload happen even when the action throws.
 */
using System;
using System.Security.Policy;
using JallaBex.Logging;
using log4net;
using log4net.Appender;

namespace JallaBex.Support
{
    public static class Isolation
    {
        public static void RunIsolated<T>(Action<T> action) where T : MarshalByRefObject
        {
            // The GUID gives each domain a distinct name; the shorter overloads reuse the current
            // domain's setup.
            RunIsolated("Isolated: " + Guid.NewGuid(), action);
        }

        public static void RunIsolated<T>(string name, Action<T> action) where T : MarshalByRefObject
        {
            RunIsolated(name, AppDomain.CurrentDomain.SetupInformation, action);
        }

        public static void RunIsolated<T>(string name, AppDomainSetup config, Action<T> action) where T : MarshalByRefObject
        {
            using(var isolated = new Isolated<T>(name, config)) action(isolated.Instance);
        }

        private class Isolated<T> : IDisposable where T : MarshalByRefObject
        {
            private AppDomain domain;
            private readonly T instance;

            public Isolated(string name, AppDomainSetup config)
            {
                domain = AppDomain.CreateDomain(name, null, config);
                instance = domain.CreateInstanceAndUnwrap<T>();

                var configurator = domain.CreateInstanceAndUnwrap<CrossDomainConfigurator>();
                configurator.Configure(new CrossDomainAppender(), LogManager.GetRepository().GetRoot().Level);
            }

            public void Dispose()
            {
                // domain is set to null after unloading, so a second Dispose does nothing.
                if(domain == null) return;

                AppDomain.Unload(domain);
                domain = null;
            }

            public T Instance => instance;
        }
    }
}
