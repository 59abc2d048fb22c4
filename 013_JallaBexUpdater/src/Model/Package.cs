/*
 * Package describes the main downloadable archive of a bundle, and its GetFile maps the URL to a
 * local file path. PackageEntry wraps one ZipArchiveEntry of such an archive. It exposes the
 * entry's name, size and content, and extracts it to disk, turning path separators into the
 * platform's own.
 */
using JallaBex.Support;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;

namespace JallaBex.Updater.Model
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.devicemanager.com/updater")]
    public class Package
    {
        [DataMember(Name = "Name", Order = 0)]
        public string Name { get; set; }

        [DataMember(Name = "DownloadUrl", Order = 1)]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "Signature", Order = 2)]
        public string Signature { get; set; }

        public string GetFile(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string fileName = Path.GetFileName(this.DownloadUrl);
            return PathUtils.Combine(path, fileName);
        }
    }

    public class PackageEntry
    {
        private readonly ZipArchiveEntry entry;

        public PackageEntry(ZipArchiveEntry entry)
        {
            this.entry = entry;
        }

        public string Name => this.entry.Name;

        /// <summary>
        /// Zip entry names use '/', so "bin/app.dll" becomes "bin\app.dll" on Windows.
        /// </summary>
        public string FullName => this.entry.FullName.Replace('/', Path.DirectorySeparatorChar);

        public long Length => this.entry.Length;

        /// <summary>
        /// Extracts through ExtractToFile; with overwrite false, an existing destination file makes
        /// it throw.
        /// </summary>
        public void CopyTo(string destinationFileName, bool overwrite)
        {
            this.entry.ExtractToFile(destinationFileName, overwrite);
        }

        public Stream Open()
        {
            return this.entry.Open();
        }
    }
}
