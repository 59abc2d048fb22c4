/*
 * Sets up the updater's local service on named-pipe addresses handed to LocalServiceProvider, with
 * no migration behavior and no fallback URL for clients.
 */
using JallaBex.Channels;

namespace JallaBex.Updater
{
    public class UpdaterServiceProvider : LocalServiceProvider
    {
        /// <summary>
        /// The brand assembly prefix with ".Updater" appended.
        /// </summary>
        public static readonly string ServiceName = ApplicationInfo.BrandAssemblyPrefix + ".Updater";

        public UpdaterServiceProvider()
            : base("net.pipe://localhost/JallaBex/Updater", "net.pipe://localhost/MagicLine/Updater")
        {
        }

        protected override NamespaceMigrationBehavior CreateMigrationBehavior()
        {
            return null;
        }

        protected override bool UseFallbackUrlForClient
        {
            get { return false; }
        }
    }
}
