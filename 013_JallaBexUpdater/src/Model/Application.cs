/*
 * Holds what the updater needs about one registered application as a data contract: name,
 * executable location, version, upgrade code, update URL, and remote logging and service monitor
 * settings. The two constructors fill these from a loaded assembly or from a file's version
 * resource. The directory helpers derive folders from Location.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.IO;
using JallaBex.Service;
using JallaBex.Logging;
using JallaBex.Support;

namespace JallaBex.Updater.Model
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.devicemanager.com/updater")]
    public class Application
    {
        [DataMember(Name = "Name")]
        public string Name { get; set; }

        [DataMember(Name = "Location")]
        public string Location { get; set; }

        [DataMember(Name = "RemoteLoggingConfiguration")]
        public RemoteLoggingConfig RemoteLoggingConfiguration { get; set; }

        [DataMember(Name = "ServiceMonitorConfiguration")]
        public ServiceMonitorConfig ServiceMonitorConfiguration { get; set; }

        [DataMember(Name = "UpgradeCode")]
        public Guid UpgradeCode { get; set; }

        [DataMember(Name = "Version")]
        public Version Version { get; set; }

        [DataMember(Name = "Url")]
        public string Url { get; set; }

        public Application()
        {
        }

        public Application(Assembly assembly, Guid upgradeCode, string url)
        {
            AssemblyName assemblyName = assembly.GetName();

            Version = new Version(assemblyName.Version);
            Location = assembly.Location;
            Name = assemblyName.Name;
            UpgradeCode = upgradeCode;
            Url = url;
        }

        public Application(FileVersionInfo fileInfo, Guid upgradeCode, string url)
        {
            Version = new Version(fileInfo.FileMajorPart, fileInfo.FileMinorPart, fileInfo.FileBuildPart, fileInfo.FilePrivatePart);
            Location = fileInfo.FileName;
            Name = fileInfo.GetAssemblyTitle();
            UpgradeCode = upgradeCode;
            Url = url;
        }

        public string GetDirectory()
        {
            return Path.GetDirectoryName(this.Location);
        }

        /// <summary>
        /// Resolves path relative to the folder that holds Location.
        /// </summary>
        public string GetDirectory(string path)
        {
            return PathUtils.Combine(this.GetDirectory(), path);
        }

        /// <summary>
        /// The folder named Updates beside the file at Location.
        /// </summary>
        public string GetUpdateDirectory()
        {
            return GetDirectory("Updates");
        }
    }
}
