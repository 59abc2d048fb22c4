/*
 * Supplies the directory versions of the copy, exists, delete and temp-name primitives that
 * FileSystemOperation uses for backup and rollback. Copy and Delete both walk the tree
 * recursively, handling the subdirectories before the files of each level. GetTempFileName yields
 * a fresh empty temporary directory to hold a backup.
 */
using log4net;
using JallaBex.Support;
using System.IO;

namespace JallaBex.Updater.Operations
{
    public abstract class DirectoryOperation : FileSystemOperation
    {
        public DirectoryOperation(string path)
            : base(path)
        {
        }

        /// <summary>
        /// Merges sourcePath into destPath and creates destination subfolders as needed. With
        /// overwrite false, an existing destination file makes File.Copy throw.
        /// </summary>
        protected override void Copy(string sourcePath, string destPath, bool overwrite)
        {
            foreach (var subDirectory in Directory.GetDirectories(sourcePath))
            {
                var destSubDirectory = PathUtils.Combine(destPath, Path.GetFileName(subDirectory));
                if (LogExtensions.IsVerboseEnabled(logger))
                {
                    logger.VerboseFormat("Copy directory... (source={0}, destination={1})", subDirectory, destSubDirectory);
                }

                if (!Directory.Exists(destSubDirectory))
                {
                    Directory.CreateDirectory(destSubDirectory);
                }

                Copy(subDirectory, destSubDirectory, overwrite);
            }

            foreach (var file in Directory.GetFiles(sourcePath))
            {
                var destFile = PathUtils.Combine(destPath, Path.GetFileName(file));
                if (LogExtensions.IsVerboseEnabled(logger))
                {
                    logger.VerboseFormat("Copy file... (source={0}, destination={1})", file, destFile);
                }

                // Created here rather than up front, so destPath is only made when the source
                // level holds at least one file or subdirectory.
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }

                File.Copy(file, destFile, overwrite);
            }
        }

        protected override bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Directory.Delete without the recursive flag needs an empty folder, so the contents are
        /// removed depth-first before the folder itself.
        /// </summary>
        protected override void Delete(string path)
        {
            foreach (var subDirectory in Directory.GetDirectories(path))
            {
                if (LogExtensions.IsVerboseEnabled(logger))
                {
                    logger.VerboseFormat("Delete directory... (path={0})", subDirectory);
                }

                Delete(subDirectory);
            }

            foreach (var file in Directory.GetFiles(path))
            {
                if (LogExtensions.IsVerboseEnabled(logger))
                {
                    logger.VerboseFormat("Delete file... (path={0})", file);
                }

                File.Delete(file);
            }

            if (LogExtensions.IsVerboseEnabled(logger))
            {
                logger.VerboseFormat("Delete directory... (path={0})", path);
            }

            Directory.Delete(path);
        }

        protected override string GetTempFileName()
        {
            // Path.GetTempFileName creates a uniquely named empty file. Deleting that file and
            // creating a directory of the same name turns the unique name into an empty folder.
            var tempFileName = Path.GetTempFileName();
            File.Delete(tempFileName);
            Directory.CreateDirectory(tempFileName);
            return tempFileName;
        }
    }
}
