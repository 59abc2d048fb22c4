/*
 * Describes the .NET Framework installer a bundle requires and checks whether the machine already
 * has it. ShouldExecute handles only major version 4. It compares the manifest's Release number
 * with the Release value under the NDP v4 Full registry key. GetFile gives the local path for the
 * download.
 */
using Microsoft.Win32;
using JallaBex.Support;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace JallaBex.Updater.Model
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.devicemanager.com/updater")]
    public class Framework
    {
        [DataMember(Name = "DownloadUrl", Order = 0)]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "Release", Order = 1)]
        public int? Release { get; set; }

        [DataMember(Name = "Signature", Order = 2)]
        public string Signature { get; set; }

        [DataMember(Name = "Version", Order = 3)]
        public Version Version { get; set; }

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
        /// Returns true only when the key and its Release value exist and the manifest Release is
        /// set and higher; for example, a manifest Release of 500 against an installed 400 gives
        /// true. A missing key or value gives false, so the installer is not run.
        /// </summary>
        public bool ShouldExecute()
        {
            if (this.Version.Major == 4)
            {
                using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (rootKey != null && rootKey.GetValue("Release") != null)
                    {
                        int release = (int)rootKey.GetValue("Release");
                        return this.Release.HasValue && this.Release.Value > release;
                    }
                }
            }
            else
            {
                // Any other major version throws, so a manifest must use major version 4.
                throw new NotImplementedException();
            }

            return false;
        }
    }
}
