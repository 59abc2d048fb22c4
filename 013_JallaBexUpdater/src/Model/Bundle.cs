/*
 * Describes one update bundle as a data contract: the main package, its update mode and version,
 * the .NET Framework it needs, prerequisite and addon installers, and the remote support tool.
 * ShouldExecute compares the bundle version against an installed one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Updater.Model
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.devicemanager.com/updater")]
    public class Bundle
    {
        [DataMember(Name = "Name", Order = 0)]
        public string Name { get; set; }

        [DataMember(Name = "Package", Order = 1)]
        public Package Package { get; set; }

        [DataMember(Name = "UpdateMode", Order = 2)]
        public UpdateMode UpdateMode { get; set; }

        [DataMember(Name = "Version", Order = 3)]
        public Version Version { get; set; }

        [DataMember(Name = "Framework", Order = 4)]
        public Framework Framework { get; set; }

        [DataMember(Name = "Prerequisites", Order = 5)]
        public List<Addon> Prerequisites { get; set; }

        /// <summary>
        /// Feature derives from Addon, so entries under this name carry the same fields. It shares
        /// Order 6 with Addons.
        /// </summary>
        [Obsolete("Use Addons instead")]
        [DataMember(Name = "Features", Order = 6)]
        public List<Feature> Features { get; set; }

        [DataMember(Name = "Addons", Order = 6)]
        public List<Addon> Addons { get; set; }

        [DataMember(Name = "Support", Order = 7)]
        public RemoteSupport RemoteSupport { get; set; }

        /// <summary>
        /// Changes the caller's installedVersion in place: a zero Build or Revision becomes null
        /// when this bundle's Version leaves that part unset, and it stays null after the call.
        /// Returns true only when the bundle version is the greater.
        /// </summary>
        public bool ShouldExecute(Version installedVersion)
        {
            // Force build and revision to be ignored in case they are not set.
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
