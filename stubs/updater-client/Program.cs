// Stand-in for the device manager (008) in its dealings with the updater: it registers an
// application for updates. 008 calls IUpdateService.Register on the updater service at
// net.pipe://localhost/JallaBex/Updater/ (RegisterWithUpdater), and it also runs the same update
// engine in its own process to keep the updater itself up to date. Mono's WCF has no net.pipe
// client (and its net.pipe host accepts no session channel), so this program first calls the
// service as 008 does and logs why that fails here, then registers the application with an
// update engine in its own process, built as UpdaterService builds it, which polls the manifest.
// Usage: mono UpdaterClient.exe <name> <location> <installed version> <manifest url> [seconds, default 30]
using System;
using System.Threading;
using JallaBex.Logging;
using JallaBex.Notifications;
using JallaBex.Updater;
using JallaBex.Updater.Model;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace UpdaterClient
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure(new ConsoleAppender { Layout = new PatternLayout("%date{HH:mm:ss,fff} %-7level [%thread] %logger{1} - %message%newline") });
            ((Hierarchy)LogManager.GetRepository()).Root.Level = Level.All;
            var logger = LogManager.GetLogger("updater-client");

            var manifestUrl = args[3];
            var application = new Application
            {
                Name = args[0],
                Location = args[1],
                Version = new JallaBex.Updater.Model.Version(args[2]),
                UpgradeCode = new Guid("043bbaa0-31e6-46d7-a55f-2ebc56f1619f"),
                Url = manifestUrl,
                RemoteLoggingConfiguration = new RemoteLoggingConfig { Uri = new Uri(new Uri(manifestUrl), "/rest-api/log/devicemanager"), AccessToken = "token", TokenType = "Bearer" }
            };

            try
            {
                new UpdaterServiceProvider().CreateClient<IUpdateService>("/").Register(application);
                logger.Info("Registered with the updater service: " + application.Name);
                return;
            }
            catch (Exception e)
            {
                logger.Warn("The updater service cannot be called over net.pipe here: " + e.Message);
            }

            logger.Info("Registering with an update engine in this process: " + application.Name + " " + application.Version + " at " + application.Location);
            using (var updateService = new UpdateService(new NotificationService(), config => new JallaBex.API.RemoteLoggingService(config)))
            {
                updateService.Register(application);
                Thread.Sleep(TimeSpan.FromSeconds(args.Length > 4 ? int.Parse(args[4]) : 30));
            }
        }
    }
}
