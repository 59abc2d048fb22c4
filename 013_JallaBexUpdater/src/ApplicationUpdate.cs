/*
 * Runs an update script shipped inside a bundle's package archive. Execute opens the zip, loads
 * the embedded updater assembly into the current AppDomain, and instantiates its single concrete
 * script type. It then uses reflection to fill the script's own model types with the remaining
 * archive entries and the application and version data. Finally it calls Upgrade inside a
 * transaction scope. CopyProperties and GetTypes let values and types cross between this
 * assembly's model and the script assembly's model, which may be distinct types with matching
 * names.
 */
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Transactions;

namespace JallaBex.Updater
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets an instance be called from another AppDomain through a
    /// proxy.
    /// </summary>
    public class ApplicationUpdate : MarshalByRefObject
    {
        public void Execute(Model.Application application, Model.Bundle bundle)
        {
            var package = bundle.Package;
            var location = application.GetUpdateDirectory();
            var filename = package.GetFile(location);

            // If the package file is absent, Execute returns without doing anything.
            if (File.Exists(filename))
            {
                using (var archive = ZipFile.OpenRead(filename))
                {
                    var entries = new List<ZipArchiveEntry>(archive.Entries);
                    // Single throws unless exactly one entry matches, so an archive with no
                    // updater DLL, or two differing only by case, fails here.
                    var entry = archive.Entries.Single(it => it.FullName.Equals(package.Name + ".Updater.dll", StringComparison.OrdinalIgnoreCase));

                    // The updater DLL is removed so that the script's Files list holds only the
                    // payload entries.
                    entries.Remove(entry);

                    using (var stream = entry.Open())
                    {
                        var assembly = AppDomain.CurrentDomain.Load(stream.ToByteArray());
                        var types = GetTypes(assembly);
                        // The script assembly may declare its own IUpdateScript; only if none ends
                        // with that name does the local interface get used.
                        var typeInterface = types.SingleOrDefault(type => type.FullName.EndsWith(".Updater.IUpdateScript")) ?? typeof(IUpdateScript);
                        var script = Activator.CreateInstance(types.Single(type => (typeInterface.IsAssignableFrom(type) && !type.IsAbstract)));
                        var interfaceTypes = GetTypes(typeInterface.Assembly);
                        // The model types come from the interface's assembly, so the objects built
                        // below match the Upgrade signature that the script expects.
                        var typePackageEntry = interfaceTypes.Single(type => type.FullName.EndsWith(".Updater.Model.PackageEntry"));
                        var typeApplication = interfaceTypes.Single(type => type.FullName.EndsWith(".Updater.Model.Application"));
                        var typeVersion = interfaceTypes.Single(type => type.FullName.EndsWith(".Updater.Model.Version"));
                        var array = Array.CreateInstance(typePackageEntry, entries.Count);

                        for (int i = 0; i < entries.Count; i++)
                            array.SetValue(Activator.CreateInstance(typePackageEntry, new object[] { entries[i] }), i);

                        var list = Activator.CreateInstance(typeof(List<>).MakeGenericType(typePackageEntry), new object[] { array });

                        typeInterface.GetProperty("Files").SetValue(script, list);

                        var applicationVersion = Activator.CreateInstance(typeVersion);

                        CopyProperties(application.Version, applicationVersion);

                        var scriptApplication = Activator.CreateInstance(typeApplication);

                        typeApplication.GetProperty("Name").SetValue(scriptApplication, application.Name);
                        typeApplication.GetProperty("Location").SetValue(scriptApplication, application.Location);
                        typeApplication.GetProperty("Url").SetValue(scriptApplication, application.Url);
                        typeApplication.GetProperty("Version").SetValue(scriptApplication, applicationVersion);

                        var bundleVersion = Activator.CreateInstance(typeVersion);

                        CopyProperties(bundle.Version, bundleVersion);

                        using (var transaction = CreateTransaction())
                        {
                            // Exceptions thrown by the script arrive wrapped in
                            // TargetInvocationException, and Complete is skipped, so disposing the
                            // scope rolls the transaction back.
                            typeInterface.GetMethod("Upgrade", new[] { typeApplication, typeVersion, typeVersion }).Invoke(script, new[] { scriptApplication, applicationVersion, bundleVersion });

                            transaction.Complete();
                        }
                    }
                }
            }
        }

        private static void CopyProperties(object source, object destination)
        {
            var destinationProperties = destination.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            var sourceProperties = source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);

            for (int index = 0; index < sourceProperties.Length; index++)
            {
                var sourceProperty = sourceProperties[index];
                // Properties are matched by name only. For example, a source with Major and Minor
                // and a destination with only Major copies just Major, and a read-only or missing
                // destination property is skipped.
                var destinationProperty = destinationProperties.SingleOrDefault(property => property.Name == sourceProperty.Name);

                if (destinationProperty != null && destinationProperty.CanWrite)
                    destinationProperty.SetValue(destination, sourceProperty.GetValue(source));
            }
        }

        private static TransactionScope CreateTransaction()
        {
            // Required joins an ambient transaction if one exists; otherwise it starts a new
            // serializable transaction that times out after five minutes.
            return new TransactionScope(TransactionScopeOption.Required, new TransactionOptions() { IsolationLevel = IsolationLevel.Serializable, Timeout = TimeSpan.FromMinutes(5) });
        }

        private static Type[] GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception's Types array holds null in their
                // places, so dropping the nulls returns the types that did load.
                return ex.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
