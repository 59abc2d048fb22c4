/*
 * Registers the updater for installation tools that honour RunInstaller. The service runs under
 * LocalSystem, starts automatically at boot and uses the same ServiceName as UpdaterService, so
 * the installed entry matches the running service.
 */
using JallaBex.Channels;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace JallaBex.Updater.Service
{
    [RunInstaller(true)]
    public class UpdaterServiceInstaller : Installer
    {
        public UpdaterServiceInstaller()
        {
            var processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;

            var serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = UpdaterServiceProvider.ServiceName;
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
