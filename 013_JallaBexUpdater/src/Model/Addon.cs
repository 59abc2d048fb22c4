/*
 * Describes an installable addon from an update manifest and decides, by reading the local machine
 * registry, whether it needs installing. GetFile maps the download URL to a local file in a folder
 * it creates when needed. ShouldExecute first scans the 32-bit view of the Uninstall entries for
 * one tagged with the given upgrade code and carrying this addon's name, then scans the Windows
 * Installer product list by name alone, and compares the installed version with Version. It
 * returns true when neither place holds a match.
 */
using Microsoft.Win32;
using JallaBex.Support;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace JallaBex.Updater.Model
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.devicemanager.com/updater")]
    public class Addon
    {
        [DataMember(Name = "Name", Order = 0)]
        public string Name { get; set; }

        [DataMember(Name = "DownloadUrl", Order = 1)]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "Signature", Order = 2)]
        public string Signature { get; set; }

        [DataMember(Name = "Version", Order = 3)]
        public Version Version { get; set; }

        /// <summary>
        /// Creates path if it is missing, then joins it with the last segment of DownloadUrl, so a
        /// URL ending in /setup.exe maps to setup.exe inside path.
        /// </summary>
        public string GetFile(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string fileName = Path.GetFileName(this.DownloadUrl);
            return PathUtils.Combine(path, fileName);
        }

        /// <summary>
        /// The first entry that passes every check decides the result, so later entries and the
        /// Installer product list are not read once a matching Uninstall entry has a
        /// DisplayVersion.
        /// </summary>
        public bool ShouldExecute(Guid upgradeCode)
        {
            using (RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey uninstallKey = rootKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                string[] keyNames = uninstallKey.GetSubKeyNames();

                foreach (string keyName in keyNames)
                {
                    using (RegistryKey addonKey = uninstallKey.OpenSubKey(keyName))
                    {
                        string[] bundleAddonCodes;
                        if (!addonKey.TryGetValue("BundleAddonCode", out bundleAddonCodes))
                        {
                            continue;
                        }

                        // The upgrade code is formatted in braced "B" form and matched
                        // case-insensitively against any of the BundleAddonCode values.
                        if (!bundleAddonCodes.Contains(upgradeCode.ToString("B"), StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (!this.Name.Equals(addonKey.GetValue("DisplayName")))
                        {
                            continue;
                        }

                        string addonVersionString;
                        if (!addonKey.TryGetValue("DisplayVersion", out addonVersionString))
                        {
                            continue;
                        }

                        var installedVersion = new Version(addonVersionString);
                        if (!this.Version.Build.HasValue && installedVersion.Build == 0)
                        {
                            installedVersion.Build = null;
                        }

                        if (!this.Version.Revision.HasValue && installedVersion.Revision == 0)
                        {
                            installedVersion.Revision = null;
                        }

                        return this.Version > installedVersion;
                    }
                }
            }

            // This fallback opens LocalMachine in its default registry view, unlike the explicit
            // 32-bit view above.
            using (RegistryKey installerKey = Registry.LocalMachine.OpenSubKey(@"Software\Classes\Installer\Products"))
            {
                string[] keyNames = installerKey.GetSubKeyNames();

                foreach (string keyName in keyNames)
                {
                    using (RegistryKey addonKey = installerKey.OpenSubKey(keyName))
                    {
                        if (!this.Name.Equals(addonKey.GetValue("ProductName")))
                        {
                            continue;
                        }

                        int packedVersion;
                        if (!addonKey.TryGetValue("Version", out packedVersion))
                        {
                            continue;
                        }

                        // The Version value packs major in the top byte, minor in the next byte
                        // and build in the low 16 bits, so 0x01020003 becomes 1.2.3; no revision
                        // part is read.
                        var installedVersion = new Version(packedVersion >> 24, (packedVersion >> 16) & 0xff, packedVersion & 0xffff);
                        if (!this.Version.Build.HasValue && installedVersion.Build == 0)
                        {
                            installedVersion.Build = null;
                        }

                        return this.Version > installedVersion;
                    }
                }
            }

            // No installed entry matched, so the addon counts as not installed and should run.
            return true;
        }
    }
}
