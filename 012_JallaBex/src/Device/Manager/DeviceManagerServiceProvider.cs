/*
 * Configures the device manager's local service: a service name built from the brand assembly
 * prefix, two named-pipe addresses handed to the base provider, no migration behavior, and false
 * for UseFallbackUrlForClient.
 */
using JallaBex.Channels;

namespace JallaBex.Device.Manager
{
    public class DeviceManagerServiceProvider : LocalServiceProvider
    {
        public static readonly string ServiceName = $"{ApplicationInfo.BrandAssemblyPrefix}.Device.Manager";

        public DeviceManagerServiceProvider() : base("net.pipe://localhost/JallaBex/DeviceManager", "net.pipe://localhost/TorbeZa/DeviceManager")
        {
        }

        protected override NamespaceMigrationBehavior CreateMigrationBehavior()
        {
            return null;
        }

        protected override bool UseFallbackUrlForClient
        {
            get
            {
                return false;
            }
        }
    }
}
