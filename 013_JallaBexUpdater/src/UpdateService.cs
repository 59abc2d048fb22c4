/*
 * Keeps one ApplicationUpdater per application name and passes service-wide commands on to all of
 * them. Register creates an updater the first time a name is seen and reconfigures the existing
 * one on later calls. Each call uses a fresh remote logger built from the application's settings.
 * PackageCompleted from any updater is raised again from this service, and Dispose disposes and
 * forgets every updater.
 */
using JallaBex.Logging;
using JallaBex.Notifications;
using JallaBex.Support;
using System;
using System.Collections.Generic;

namespace JallaBex.Updater
{
    public class UpdateService : IUpdateService, IDisposable
    {
        private readonly Func<RemoteLoggingConfig, IRemoteLoggingService> factoryRemoteLogger;
        /// <summary>
        /// Keyed by Application.Name, so two applications with the same name share one updater.
        /// </summary>
        private readonly Dictionary<string, ApplicationUpdater> updaterTasks;
        private readonly INotificationService notificationService;

        public UpdateService(INotificationService notificationService, Func<RemoteLoggingConfig, IRemoteLoggingService> factoryRemoteLogger)
        {
            this.factoryRemoteLogger = factoryRemoteLogger;
            this.notificationService = notificationService;
            this.updaterTasks = new Dictionary<string, ApplicationUpdater>();
        }

        /// <summary>
        /// Updaters are disposed before the dictionary is cleared, so a later Register starts a new
        /// updater for every name.
        /// </summary>
        public void Dispose()
        {
            if (updaterTasks != null)
            {
                updaterTasks.Values.ForEach(updater => updater.Dispose());
                updaterTasks.Clear();
            }
        }

        public event EventHandler PackageCompleted;

        public void ForcePendingUpdates()
        {
            if (updaterTasks != null)
            {
                updaterTasks.Values.ForEach(updater => updater.ForcePending());
            }
        }

        public void ResetFailedUpdates()
        {
            if (updaterTasks != null)
            {
                updaterTasks.Values.ForEach(updater => updater.ResetFailed());
            }
        }

        public void Register(Model.Application application)
        {
            string applicationName = application.Name;

            ApplicationUpdater updater = null;
            IRemoteLoggingService remoteLogger = factoryRemoteLogger(application.RemoteLoggingConfiguration);
            if (!updaterTasks.TryGetValue(applicationName, out updater))
            {
                updater = new ApplicationUpdater(application, notificationService, remoteLogger);
                // The lambda reads PackageCompleted only when it fires, so handlers attached to
                // this service after registration still receive the events.
                updater.PackageCompleted += (s, e) => PackageCompleted.Raise(s, e);

                updaterTasks.Add(applicationName, updater);
            }
            else
            {
                updater.Configure(application, remoteLogger);
            }
        }
    }
}
