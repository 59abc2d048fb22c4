/*
 * Describes how the device manager is installed as a Windows service when an installer tool runs
 * this assembly, as RunInstaller(true) allows. The service runs under LocalSystem, uses the name
 * from DeviceManagerServiceProvider.ServiceName, and starts automatically with a delay after boot.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace JallaBex.Device.Manager.Service
{
    [RunInstaller(true)]
    public class DeviceManagerServiceInstaller : Installer
    {
        public DeviceManagerServiceInstaller()
        {
            var processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;

            var serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = DeviceManagerServiceProvider.ServiceName;
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.DelayedAutoStart = true;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
