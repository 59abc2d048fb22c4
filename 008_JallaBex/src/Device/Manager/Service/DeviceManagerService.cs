using LightInject;
using log4net;
using JallaBex.API;
using JallaBex.API.Authorization;
using JallaBex.Channels;
using JallaBex.Device.API;
using JallaBex.Device.Manager.Resources;
using JallaBex.Events;
using JallaBex.Exceptions;
using JallaBex.Logging;
using JallaBex.Messaging;
using JallaBex.Notifications;
using JallaBex.Resources;
using JallaBex.Service;
using JallaBex.Support;
using JallaBex.Updater;
using JallaBex.Updater.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Device.Manager.Service
{
    /// <summary>
    /// Windows service that hosts the local WCF endpoints, forwards service control and power
    /// events to the device manager and native broker, registers itself with the updater and logs
    /// in to the back end in the background.
    /// </summary>
    public class DeviceManagerService : ServiceBase
    {
        /// <summary>
        /// The client processname.
        /// </summary>
        private static readonly string ClientProcessName = JallaBex.ApplicationInfo.BrandAssemblyPrefix + ".Device.Manager.Client";

        /// <summary>
        /// The event logger.
        /// </summary>
        private static EventLog eventLogger;

        /// <summary>
        /// The logger.
        /// </summary>
        private static ILog logger;

        /// <summary>
        /// The client identifier.
        /// </summary>
        private static readonly string clientId = Guid.NewGuid().ToString();

        /// <summary>
        /// The service provider.
        /// </summary>
        private static readonly DeviceManagerServiceProvider serviceProvider = new DeviceManagerServiceProvider();

        /// <summary>
        /// The updater service provider.
        /// </summary>
        private static readonly UpdaterServiceProvider updaterServiceProvider = new UpdaterServiceProvider();

        /// <summary>
        /// The event broker.
        /// </summary>
        private static EventBroker eventBroker;

        /// <summary>
        /// The crash reporter.
        /// </summary>
        private static ICrashReportingService crashReporter;

        /// <summary>
        /// The injection container.
        /// </summary>
        private static ServiceContainer injectionContainer;

        /// <summary>
        /// The device manager.
        /// </summary>
        private readonly IDeviceManager deviceManager;

        /// <summary>
        /// The settings service.
        /// </summary>
        private readonly ISettingsService settingsService;

        /// <summary>
        /// The authentication service.
        /// </summary>
        private readonly IAuthenticationService authenticationService;

        /// <summary>
        /// The callbacks.
        /// </summary>
        private readonly List<ServiceControlHandlerDelegate> callbacks = new List<ServiceControlHandlerDelegate>();

        /// <summary>
        /// The notification service.
        /// </summary>
        private readonly JallaBex.Notifications.INotificationService notificationService;

        /// <summary>
        /// The native broker.
        /// </summary>
        private readonly JallaBex.Support.NativeMessageBroker nativeBroker;

        /// <summary>
        /// The update service.
        /// </summary>
        private readonly UpdateService updateService;

        /// <summary>
        /// The message window.
        /// </summary>
        private NativeMessageWindow messageWindow;

        /// <summary>
        /// The message thread.
        /// </summary>
        private Thread messageThread;        

        /// <summary>
        /// The components.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// System is suspending operation.
        /// </summary>

        private const int PBT_APMSUSPEND = 0x0004;

        /// <summary>
        /// System is entering standby.
        /// </summary>

        private const int PBT_APMSTANDBY = 0x0005;

        /// <summary>
        /// Operation is resuming from a critical suspension.
        /// </summary>

        private const int PBT_APMRESUMECRITICAL = 0x0006;

        /// <summary>
        /// Operation is resuming from a suspended state after user interaction.
        /// </summary>
        
        private const int PBT_APMRESUMESUSPEND = 0x0007;

        /// <summary>
        /// Operation is resuming from standby.
        /// </summary>

        private const int PBT_APMRESUMESTANDBY = 0x0008;

        /// <summary>
        /// Operation is resuming automatically after a suspension.
        /// </summary>

        private const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        
        /// <summary>
        /// Main
        /// </summary>
        /// <param name="args">The args.</param>
        /// <returns></returns>
        [STAThread]
        private static int Main(string[] args)
        {
            eventLogger = new EventLog("Application");
            eventLogger.Source = JallaBex.ApplicationInfo.BrandAssemblyPrefix + ".Device.Manager";
            eventLogger.WriteEntry("Executing Main()...");
            
            // start executable as seperate process
            if (ServiceProcessHelper.IsLauncher(args))
            {
                // The launcher path only starts the installed service, waiting up to 30 seconds,
                // and returns that result without setting up logging or injection.
                return ServiceProcessHelper.StartService(DeviceManagerServiceProvider.ServiceName, TimeSpan.FromSeconds(30));
            }

            eventLogger.WriteEntry("Initializing log4net...");
            var entryAssembly = Assembly.GetEntryAssembly();
            var configPath = PathUtils.Combine(Path.GetDirectoryName(entryAssembly.Location), entryAssembly.GetName().Name + ".log4net");
            // LogOutputPath must be set before the configuration is loaded so the log4net file can
            // use it.
            GlobalContext.Properties["LogOutputPath"] = StorageManager.CommonApplicationData;
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(configPath));

            eventLogger.WriteEntry("Initializing renderer map...");
            log4net.LogManager.GetRepository().RendererMap.Put(typeof(Exception), new ProductionStackTraceRenderer());

            eventLogger.WriteEntry("Initializing dependency injection...");
            // The container is static because the service constructor resolves from it; it must be
            // filled before the service is created below.
            injectionContainer = new ServiceContainer(new ContainerOptions { EnableVariance = false });
            injectionContainer.Register<ISettingsService, SettingsService>(new PerContainerLifetime());
            injectionContainer.Register<ICrashReportingService, CrashReportingService>(new PerContainerLifetime());
            injectionContainer.Register<IAuthenticationService, AuthenticationService>(new PerContainerLifetime());
            injectionContainer.Register<JallaBex.Device.API.IDeviceManagerService, JallaBex.Device.API.DeviceManagerService>(new PerContainerLifetime());
            injectionContainer.Register<IDeviceManager, DeviceManager>(new PerContainerLifetime());
            injectionContainer.Register<JallaBex.Notifications.INotificationService, JallaBex.Notifications.NotificationService>(new PerContainerLifetime());
            injectionContainer.RegisterMultiple<IPublisher, ISubscriber, MessageBroker>(new PerContainerLifetime());

            eventLogger.WriteEntry("Initializing event system...");
            // The event broker resolves IPublisher, so the message broker registration above must
            // come first.
            eventBroker = CreateEventBroker();
            injectionContainer.RegisterInstance(eventBroker);

            eventLogger.WriteEntry("Preparing log4net...");
            logger = log4net.LogManager.GetLogger(typeof(DeviceManagerService));
            
            eventLogger.WriteEntry("Initializing exception handling...");
            // Handlers are attached only after the logger and crash reporter exist, because
            // HandleException uses the logger.
            crashReporter = injectionContainer.GetInstance<ICrashReportingService>();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            eventLogger.WriteEntry("Sending error reports...");
            // Stored crash reports are uploaded while the service runs.
            var crashTask = crashReporter.SendReportsAsync(CrashReport.Location);

            eventLogger.WriteEntry("Creating service...");
            ServiceProcessHelper.Run(new DeviceManagerService());

            // The wait runs after Run returns, so pending uploads finish before the process exits.
            if (crashTask != null)
            {
                crashTask.Wait();
            }

            return 0;
        }

        /// <summary>
        /// Services the control handler.
        /// </summary>
        /// <param name="control">The control.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="eventData">The event data.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        private int Service_ControlHandler(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            if (logger.IsTraceEnabled())
            {
                logger.TraceFormat("Recieved control (Control={0}, EventType={1}, EventData={2}, Context={3})", control, eventType, eventData, context);
            }
            
            // Because the base handler is replaced, stop and shutdown must be turned into Stop()
            // here or the service would ignore them.
            if (control == 1 /* STOP */ || control == 5 /* SHUTDOWN */)
            {
                Stop();
            }
            else if (control == 13 /* POWER EVENT */)
            {
                switch (eventType)
                {
                    case PBT_APMSUSPEND:
                    case PBT_APMSTANDBY:
                        Service_PowerSuspend();
                        break;

                    // Only automatic resume restarts the devices; the other resume constants fall
                    // through to the default branch and are ignored.
                    case PBT_APMRESUMEAUTOMATIC:
                        Service_PowerResume();
                        break;

                    default:
                        break;
                }
            }
            else
            {
                // Every control code other than stop, shutdown and power is passed on to the
                // native broker.
                nativeBroker.HandleMessage(control, eventType, eventData);
            }

            // Zero is returned for every control, including ones nobody handled.
            return 0;
        }

        [EventSubscription("JallaBex.API.CREDENTIALS_CHANGED")]
        public void Service_CredentialsChanged(object sender, EventArgs e)
        {
            logger.Debug("Credentials changed!");

            // Warnings and errors go to the back end once there are credentials to send them with.
            RemoteLoggingAppender.Configure(settingsService, eventBroker);

            // Interactive runs never register with the updater.
            if (Environment.UserInteractive)
            {
                return;
            }

            // register with updater in background
            Task.Run(() => RegisterWithUpdater(this));
        }

        /// <summary>
        /// Services the resume suspend.
        /// </summary>
        private void Service_PowerResume()
        {
            logger.Debug("System has resumed operation!");
            
            // Devices stopped at suspend are started again only here.
            if(deviceManager != null)  deviceManager.Start();
        }

        /// <summary>
        /// Services the power suspend.
        /// </summary>
        private void Service_PowerSuspend()
        {
            logger.Debug("System is entering suspended state...");
            
            if(deviceManager != null) deviceManager.Stop();
        }

        /// <summary>
        /// Initializes a new instance of the service.
        /// </summary>
        public DeviceManagerService()
        {
            // InitializeComponent sets ServiceName, which OnStart needs when registering the
            // control handler.
            InitializeComponent();
            
            // register with event bridge
            eventBroker.Register(this);

            // set device reference
            nativeBroker = new NativeMessageBroker();
            // The native broker is registered before the services are resolved, so services
            // resolved afterwards can receive it.
            injectionContainer.RegisterInstance(nativeBroker);

            // get services
            deviceManager = injectionContainer.GetInstance<IDeviceManager>();
            settingsService = injectionContainer.GetInstance<ISettingsService>();
            authenticationService = injectionContainer.GetInstance<IAuthenticationService>();
            notificationService = injectionContainer.GetInstance<JallaBex.Notifications.INotificationService>();

            updateService = new UpdateService(notificationService, config => new JallaBex.API.RemoteLoggingService(settingsService, eventBroker));

            // get settings
            var settings = settingsService.Load();
            // The resource culture is changed only when a culture is stored; otherwise the default
            // stays.
            if (settings.Culture != null)
            {
                BaseResourceManager<Strings>.Initialize(settings.Culture);
            }
        }

        /// <summary>
        /// Currents the domain_ unhandled exception.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The exceptionEventArgs.</param>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleException((Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Tasks the scheduler_ unobserved task exception.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The UnobservedTaskExceptionEventArgs.</param>
        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            HandleException(e.Exception);
        }

        /// <summary>
        /// Handles the exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        private static void HandleException(Exception exception)
        {
            // write error to disk
            exception.WriteCrashReport();

            // exit application
            logger.Error("Unhandled exception", exception);
            // The crash report is written and the error logged before the process exits with -1.
            Environment.Exit(-1);
        }

        /// <summary>
        /// Called when [start].
        /// </summary>
        /// <param name="args">The args.</param>
        protected override void OnStart(string[] args)
        {
            eventLogger.WriteEntry("Starting service...");
            logger.Info("Starting service...");
            if (Environment.UserInteractive)
            {
                // Interactive runs have no service handle, so a message window on its own STA
                // thread provides the handle for native messages.
                messageThread = new System.Threading.Thread(() =>
                {
                    messageWindow = new NativeMessageWindow(nativeBroker);
                    nativeBroker.Handle = messageWindow.Handle;
                    messageWindow.Run();
                });

                messageThread.SetApartmentState(ApartmentState.STA);
                messageThread.Start();
            }
            else
            {
                RegisterServiceControlHandler(new ServiceControlHandlerDelegate(Service_ControlHandler));
                // As a service, native messages are bound to the handle the service control
                // manager gave this service.
                nativeBroker.Handle = ServiceHandle;
            }
            
            // start service host
            StartHost<MessageBroker>("/Messaging", (serviceHost, binding) =>
            {
                // add service endpoints to service host
                serviceHost.AddServiceEndpoint(typeof(IPublisher), binding, "/Publisher");
                serviceHost.AddServiceEndpoint(typeof(ISubscriber), binding, "/Subscriber");
            });
            StartHost("/Notifications", notificationService);
            StartHost("/", deviceManager);
            StartHost("/Crash", crashReporter);
            StartHost("/Settings", settingsService);
            // This host resolves its instance from the container.
            StartHost<IAuthenticationService>("/API/Authentication");

            // Interactive runs have no updater registration; failures here are logged and do not
            // stop the service from starting.
            if (!Environment.UserInteractive)
            {
                try
                {
                    // The updater's version is read from its installed executable, so the updater
                    // service must be installed or the catch below logs the error.
                    var controller = new ServiceController(UpdaterServiceProvider.ServiceName);
                    var info = FileVersionInfo.GetVersionInfo(controller.GetImagePath());
                    var settings = settingsService.Load();
                    var url = "https://" + JallaBex.ApplicationInfo.DownloadServer + "/updater/" + JallaBex.ApplicationInfo.BrandAssemblyPrefix + ".Updater.xml";
                    if (settings.Domain != null)
                    {
                        // The tenant query is only added when a domain is stored; if reading
                        // Tenant throws, an empty tenant value is sent.
                        url += string.Format("?tenant={0}", Try.Catch<Exception, string>(() => settings.Tenant, string.Empty));
                    }

                    // Each completed update package triggers a new registration with the updater
                    // in the background.
                    updateService.PackageCompleted += (s, e) => Task.Run(() => RegisterWithUpdater(this));

                    updateService.Register(new Application(info, new Guid("797971b2-d58f-4a59-a5db-f64c91cc4418"), url)
                    {
                        ServiceMonitorConfiguration = new ServiceMonitorConfig
                        {
                            ServiceName = controller.ServiceName,
                            Delay = TimeSpan.FromMinutes(1),
                            Timeout = TimeSpan.FromSeconds(30)
                        }
                    });
                }

                catch (Exception ex)
                {
                    logger.Error($"Error while registering updater for '{UpdaterServiceProvider.ServiceName}'", ex);
                }
            }

            var retryPolicy = new RetryPolicy.Builder()
                .Handle<AuthorizationException>(ex =>
                {
                    logger.Error("Unable to authenticate!", ex);
                })
                .Handle<WebException>(ex =>
                {
                    logger.Trace("Network error while authenticating!", ex);
                })
                .Handle<Exception>(ex =>
                {
                    logger.Warn("Unknown error while authenticating!", ex);
                })
                .WaitAndRetryForever(attempt =>
                {
                    // Worked delays: attempts below 10 wait 1 s, 10 to 14 wait 10 s, 15 to 24 wait
                    // 1 min, and every later attempt waits 5 min; the first 25 attempts add up to
                    // 10 + 50 + 600 = 660 s, which is 11 minutes.
                    if (attempt < 10) return TimeSpan.FromSeconds(1);
                    if (attempt < 15) return TimeSpan.FromSeconds(10);
                    if (attempt < 25) return TimeSpan.FromMinutes(1);
                    return TimeSpan.FromMinutes(5);
                },
                (exception, retry) =>
                {
                    // Settings are reloaded on each failure so credentials saved in the meantime
                    // change the decision.
                    var settings = settingsService.Load();
                    if (settings.Label == null || settings.Password == null)
                    {
                        // With no stored label or password, an authorization failure ends the
                        // retries; with stored credentials, retries go on forever whatever the
                        // error.
                        retry.CanRetry = !(exception is AuthorizationException);
                    }

                    if (retry.CanRetry)
                    {
                        logger.TraceFormat("Authentication attempt {0} failed! Waiting {1}ms...", retry.Attempt, retry.Delay.TotalMilliseconds);
                    }

                    else
                    {
                        logger.Trace("Authentication failed! Stopping Device Manager...");
                    }
                });

            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Login runs on a pool thread so OnStart can return while authentication may be
            // retrying indefinitely. The devices run once it succeeds.
            Task.Run(() =>
            {
                if (authenticationService.Login(retryPolicy, new JallaBex.API.Authentication.Request { Device = new AuthenticatorDevice { Name = Environment.MachineName } }, defer: false))
                    deviceManager.Start();
            });
        }

        /// <summary>
        /// Called when [stop].
        /// </summary>
        protected override void OnStop()
        {
            logger.Info("Stopping service...");

            // stop client process
            StopClientProcess();

            // dispose native broker
            if(nativeBroker != null) nativeBroker.Dispose();

            // dispose message window
            if (Environment.UserInteractive)
            {
                // The window is disposed first so its message loop ends and the Join can return.
                messageWindow.Dispose();
                messageThread.Join();
            }

            // dispose event bridge
            if (eventBroker != null) eventBroker.Dispose();

            // dispose device manager
            if (deviceManager != null) deviceManager.Dispose();

            //dispose proviider
            if (serviceProvider != null) serviceProvider.Dispose();
            if (updaterServiceProvider != null) updaterServiceProvider.Dispose();

            // dispose update service
            if (updateService != null) updateService.Dispose();

            // dispose application context
            injectionContainer?.Dispose();
        }        

        /// <summary>
        /// Creates the event broker.
        /// </summary>
        /// <returns></returns>
        private static EventBroker CreateEventBroker()
        {
            return new EventBroker(
                injectionContainer.GetInstance<IPublisher>(),
                callback => new LocalSubscriber(injectionContainer.GetInstance<MessageBroker>(), callback));
        }
        
        /// <summary>
        /// Registers the service with the updater.
        /// </summary>
        /// <param name="service">The service.</param>
        private void RegisterWithUpdater(ServiceBase service)
        {
            try
            {
                var settings = settingsService.Load();

                // ensure domain is set
                if (settings.Domain == null || settings.AccessToken == null || settings.TokenType == null)
                {
                    // Registration is skipped until domain, access token and token type are all
                    // stored; a later credentials change calls this method again.
                    return;
                }

                // ensure updater service is running
                var updaterService = new ServiceController(UpdaterServiceProvider.ServiceName);
                // If the updater is not running within 30 seconds, WaitForStatus throws and the
                // outer catch logs a warning, so nothing is registered.
                updaterService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                // create update service client
                var updaterClient = updaterServiceProvider.CreateClient<IUpdateService>("/");

                // create service monitor configuration
                var monitorConfig = new ServiceMonitorConfig
                {
                    ServiceName = service.ServiceName,
                    Delay = TimeSpan.FromMinutes(1),
                    Timeout = TimeSpan.FromSeconds(30)
                };
                var domainUri = new Uri(settings.Domain);
                var executingAssembly = Assembly.GetExecutingAssembly();
                var updaterUri = "https://" + JallaBex.ApplicationInfo.DownloadServer + "/devicemanager/" + JallaBex.ApplicationInfo.BrandAssemblyPrefix + ".Device.Manager.xml";
                // Domain is already known to be non-null here, so the tenant query is always
                // appended.
                if(settings.Domain != null)
                {
                    updaterUri += string.Format("?tenant={0}", Try.Catch<Exception, string>(() => settings.Tenant, string.Empty));
                }

                // Remote logs are sent to the stored domain using the same access token and token
                // type.
                var remoteConfig = new RemoteLoggingConfig
                {
                    Uri = new Uri(domainUri, "/rest-api/log/devicemanager"),
                    AccessToken = settings.AccessToken,
                    TokenType = settings.TokenType
                };
                // Notifications are relayed through a duplex client to the updater, connected with
                // this process's client id.
                notificationService.Register(client => updaterServiceProvider.CreateDuplexClient<JallaBex.Notifications.INotificationService>("/Notifications", client).With(ns => ns.Connect(clientId)));
                updaterClient.Register(new Application(executingAssembly, new Guid("043bbaa0-31e6-46d7-a55f-2ebc56f1619f"), updaterUri)
                {
                    RemoteLoggingConfiguration = remoteConfig,
                    ServiceMonitorConfiguration = monitorConfig
                });
            }

            catch (Exception ex)
            {
                logger.Warn("Unknown error while registering with updater!", ex);
            }
        }

        /// <summary>
        /// Starts the host.
        /// </summary>
        /// <typeparam name="TService">The type of the service.</typeparam>
        /// <param name="address">The address.</param>
        private void StartHost<TService>(string address)
        {
            // The service instance is resolved from the container.
            StartHost<TService>(address, injectionContainer.GetInstance<TService>());
        }

        /// <summary>
        /// Starts the host.
        /// </summary>
        /// <typeparam name="TService">The type of the service.</typeparam>
        /// <param name="address">The address.</param>
        /// <param name="addServiceEndpoints">The add service endpoints.</param>
        private void StartHost<TService>(string address, Action<System.ServiceModel.ServiceHost, Binding> addServiceEndpoints)
        {
            // Endpoints are supplied by the caller, so one host can expose several contracts.
            serviceProvider.StartHost(address, injectionContainer.GetInstance<TService>(), addServiceEndpoints);
        }

        /// <summary>
        /// Starts the host.
        /// </summary>
        /// <typeparam name="TService">The type of the service.</typeparam>
        /// <param name="address">The address.</param>
        /// <param name="serviceInstance">The service instance.</param>
        private void StartHost<TService>(string address, TService serviceInstance)
        {
            serviceProvider.StartHost(address, serviceInstance, (serviceHost, binding) =>
            {
                // An empty relative address places the endpoint at the host's base address.
                serviceHost.AddServiceEndpoint(typeof(TService), binding, "");
            });
        }

        /// <summary>
        /// Stops the client process.
        /// </summary>
        private void StopClientProcess()
        {
            // SingleOrDefault throws if more than one client process with this name is running.
            var clientProcess = Process.GetProcessesByName(ClientProcessName).SingleOrDefault();
            if (clientProcess != null)
            {
                clientProcess.PostQuit();
                // The client gets 5 seconds to quit after the posted quit message before it is
                // killed.
                if (!clientProcess.WaitForExit(5000))
                {
                    logger.Warn("Client ist not responding. Killing process...");
                    clientProcess.Kill();
                    clientProcess.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Registers the service control handler.
        /// </summary>
        /// <param name="callback">The callback.</param>
        private void RegisterServiceControlHandler(ServiceControlHandlerDelegate callback)
        {
            // Registering this handler replaces the one ServiceBase installed, so stop, shutdown
            // and power events reach Service_ControlHandler instead of the base class.
            RegisterServiceCtrlHandlerEx(this.ServiceName, callback, IntPtr.Zero);
            // The delegate is kept in a field-held list so the garbage collector cannot collect it
            // while native code still holds the function pointer passed to
            // RegisterServiceCtrlHandlerEx.
            callbacks.Add(callback);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="T:System.ServiceProcess.ServiceBase" /> and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = DeviceManagerServiceProvider.ServiceName;
            this.CanHandlePowerEvent = true;
        }

        /// <summary>
        /// The register service control handler ex.
        /// </summary>
        /// <param name="serviceName">
        /// The service name.
        /// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <returns>
        /// The
        ///     <see cref="IntPtr"/>
        ///     .
        /// </returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr RegisterServiceCtrlHandlerEx(string serviceName, ServiceControlHandlerDelegate callback, IntPtr context);

        #endregion

        /// <summary>
        /// The service control handler delegate.
        /// </summary>
        /// <param name="control">
        /// The control.
        /// </param>
        /// <param name="eventType">
        /// The event type.
        /// </param>
        /// <param name="eventData">
        /// The event data.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <returns>
        /// The
        ///     <see cref="int"/>
        ///     .
        /// </returns>
        private delegate int ServiceControlHandlerDelegate(int control, int eventType, IntPtr eventData, IntPtr context);

    }
}
