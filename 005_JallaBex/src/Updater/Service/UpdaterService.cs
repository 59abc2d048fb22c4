/*
 * Runs the updater as a Windows service that exposes an update service and a notification service
 * through hosts owned by UpdaterServiceProvider. Main configures log4net and installs process-wide
 * handlers that log any unhandled or unobserved task exception and then exit with -1. It then
 * passes a new instance to ServiceProcessHelper. On start both hosts are opened and pending
 * updates are forced in the background; on resume from sleep, failed updates are reset before
 * pending ones are forced again. On stop the update service and the provider are disposed.
 */
using log4net;
using log4net.Config;
using log4net.Core;
using JallaBex.Channels;
using JallaBex.Logging;
using JallaBex.Notifications;
using JallaBex.Service;
using JallaBex.Support;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace JallaBex.Updater.Service
{
    internal class UpdaterService : ServiceBase
    {
        private static ILog logger;
        private readonly UpdaterServiceProvider serviceProvider;
        private readonly NotificationService notificationService;
        private readonly UpdateService updateService;
        private IContainer components;

        [STAThread]
        private static void Main()
        {
            // Initialize log4net
            var asm = Assembly.GetEntryAssembly();
            // The config file sits beside the entry executable and is named after its assembly;
            // for an assembly named Updater this reads Updater.log4net from the executable's
            // directory.
            var log4netConfigFile = PathUtils.Combine(Path.GetDirectoryName(asm.Location), asm.GetName().Name + ".log4net");

            // Set before ConfigureAndWatch so the config can resolve LogOutputPath when appenders
            // are created; ConfigureAndWatch also reloads the config whenever the file changes.
            GlobalContext.Properties["LogOutputPath"] = StorageManager.CommonApplicationData;
            XmlConfigurator.ConfigureAndWatch(new FileInfo(log4netConfigFile));

            // Exceptions passed to the logger are rendered by ProductionStackTraceRenderer instead
            // of the default output.
            LogManager.GetRepository().RendererMap.Put(typeof(Exception), new ProductionStackTraceRenderer());
            logger = LogManager.GetLogger(typeof(UpdaterService));

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            ServiceProcessHelper.Run(new UpdaterService());
        }

        public UpdaterService()
        {
            InitializeComponent();

            this.serviceProvider = new UpdaterServiceProvider();
            this.notificationService = new NotificationService();
            // The factory lets UpdateService build a RemoteLoggingService from a
            // RemoteLoggingConfig whenever it asks for one.
            this.updateService = new UpdateService(notificationService, config => new JallaBex.API.RemoteLoggingService(config));
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleException((Exception)e.ExceptionObject);
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            HandleException(e.Exception);
        }

        private static void HandleException(Exception exception)
        {
            logger.Error("Unhandled exception", exception);
            // The process exits right after logging, so OnStop does not run and the update service
            // is not disposed.
            Environment.Exit(-1);
        }

        private void Service_PowerResume()
        {
            logger.Debug("System has resumed operation!");

            // Reset the update status and check for pending updates
            updateService.ResetFailedUpdates();
            updateService.ForcePendingUpdates();
        }

        private void Service_PowerSuspend()
        {
            logger.Debug("System is entering suspended state...");
        }

        protected override void OnStart(string[] args)
        {
            logger.Info("Starting service...");

            // The update service listens at the provider's root address and notifications under
            // /Notifications.
            StartHost<IUpdateService>("/", updateService);
            StartHost<INotificationService>("/Notifications", notificationService);

            // Runs off the service control thread so OnStart returns promptly instead of waiting
            // for the update check.
            Task.Run(() => updateService.ForcePendingUpdates());
        }

        protected override void OnStop()
        {
            // We need to stop the host ourselves because it's instantiated manually
            logger.Info("Stopping service...");

            if (updateService != null)
                updateService.Dispose();        // this is to make sure the running updater is stopped

            if (serviceProvider != null)
                serviceProvider.Dispose();
        }

        /// <summary>
        /// Only Suspend and ResumeAutomatic are acted on, and the base result is returned for every
        /// status; these calls arrive only because InitializeComponent sets CanHandlePowerEvent.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    Service_PowerSuspend();
                    break;
                case PowerBroadcastStatus.ResumeAutomatic:
                    Service_PowerResume();
                    break;
            }

            return base.OnPowerEvent(powerStatus);
        }

        private void StartHost<TService>(string address, TService serviceInstance)
        {
            this.serviceProvider.StartHost(address, serviceInstance, (serviceHost, binding) =>
            {
                // The empty relative address places the endpoint at the host's base address, with
                // TService as its contract.
                serviceHost.AddServiceEndpoint(typeof(TService), binding, "");
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = UpdaterServiceProvider.ServiceName;
            this.CanHandlePowerEvent = true;
        }
    }
}
