/*
 * Describes the remote support tool shipped with a bundle and installs it. ShouldExecute compares
 * the manifest Version with the product version of Remote.Support.exe in the application folder,
 * and treats a missing file as needing install. The nested Updater copies a downloaded file over
 * that executable as an operation that can be undone. Execute takes a backup first, and on failure
 * restores it before rethrowing.
 */
using JallaBex.Support;
using JallaBex.Updater.Operations;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;

namespace JallaBex.Updater.Model
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.devicemanager.com/updater")]
    public class RemoteSupport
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
        /// Unlike the other model types, the file name is fixed instead of taken from DownloadUrl,
        /// so the result is always Remote.Support.exe in whatever folder is passed.
        /// </summary>
        public string GetFile(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string fileName = "Remote.Support.exe";
            return PathUtils.Combine(path, fileName);
        }

        public bool ShouldExecute(string applicationDirectory)
        {
            string file = this.GetFile(applicationDirectory);
            if (!File.Exists(file))
            {
                return true;
            }

            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(file);
            // The ProductVersion text is preferred. When it is empty, the version is built from
            // the four numeric product parts, so 3, 1, 0, 0 gives 3.1.0.0.
            Version actualVersion = !string.IsNullOrEmpty(fileInfo.ProductVersion)
                ? new Version(fileInfo.ProductVersion)
                : new Version(fileInfo.ProductMajorPart, fileInfo.ProductMinorPart, fileInfo.ProductBuildPart, fileInfo.ProductPrivatePart);

            // Force build and revision to be ignored in case they are not set.
            if (!this.Version.Build.HasValue && actualVersion.Build == 0)
            {
                actualVersion.Build = null;
            }

            if (!this.Version.Revision.HasValue && actualVersion.Revision == 0)
            {
                actualVersion.Revision = null;
            }

            return this.Version > actualVersion;
        }

        /// <summary>
        /// Copies sourceFile over the file at path (the destination), which the backup and rollback
        /// cover.
        /// </summary>
        public class Updater : SingleFileOperation
        {
            private readonly string sourceFile;

            public Updater(string sourceFile, string destinationFile)
                : base(destinationFile)
            {
                this.sourceFile = sourceFile;
            }

            /// <summary>
            /// CreateBackup runs before the copy so that Rollback can restore the previous
            /// executable, or delete the new one when none existed.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    this.CreateBackup();
                    this.Copy(this.sourceFile, this.path, true);
                }
                catch
                {
                    // If this rollback itself fails, its wrapping exception leaves the method in
                    // place of the copy error.
                    this.Rollback();
                    throw;
                }
            }

            /// <summary>
            /// Logs a warning and restores through the base class. Any failure there is rethrown
            /// wrapped, with the original as the inner exception.
            /// </summary>
            public override void Rollback()
            {
                try
                {
                    this.logger.Warn("Rollback...");
                    base.Rollback();
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to rollback!", ex);
                }
            }
        }
    }
}
