/*
 * Adds backup and rollback to an operation on one path, built on four abstract primitives that
 * subclasses implement for files or for directories. A subclass calls CreateBackup before changing
 * path. Rollback then restores the copy, or removes what was created. Dispose deletes the backup
 * once it is no longer needed.
 */
using log4net;
using System;
using System.IO;

namespace JallaBex.Updater.Operations
{
    public abstract class FileSystemOperation : BaseOperation, IDisposable
    {
        /// <summary>
        /// The target the operation changes, and the path that Rollback restores or removes.
        /// </summary>
        protected readonly string path;
        /// <summary>
        /// Null until CreateBackup finds an existing target, and null again after DeleteBackup.
        /// </summary>
        private string backupPath;

        public FileSystemOperation(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Once disposed, the backup is gone, so a later Rollback would delete the target instead
        /// of restoring it.
        /// </summary>
        public void Dispose()
        {
            this.DeleteBackup();
            GC.SuppressFinalize(this);
        }

        protected abstract void Copy(string sourcePath, string destPath, bool overwrite);

        protected abstract bool Exists(string path);

        protected abstract void Delete(string path);

        protected abstract string GetTempFileName();

        public override void Rollback()
        {
            if (this.backupPath != null)
            {
                string directoryName = Path.GetDirectoryName(this.path);

                if (LogExtensions.IsVerboseEnabled(logger))
                {
                    logger.VerboseFormat("Rollback and replace with backup... (source={0}, destination={1})", this.backupPath, this.path);
                }

                // The parent folder is recreated in case it was removed, because copying a file
                // into a missing folder fails.
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                this.Copy(this.backupPath, this.path, true);
            }
            else if (this.Exists(this.path))
            {
                if (LogExtensions.IsVerboseEnabled(logger))
                {
                    logger.VerboseFormat("Rollback and delete... (path={0})", this.path);
                }

                this.Delete(this.path);
            }
        }

        protected void CreateBackup()
        {
            if (this.Exists(this.path))
            {
                this.backupPath = this.GetTempFileName();

                if (LogExtensions.IsVerboseEnabled(logger))
                {
                    logger.VerboseFormat("Creating backup... (source={0}, destination={1})", this.path, this.backupPath);
                }

                this.Copy(this.path, this.backupPath, true);
            }
        }

        private void DeleteBackup()
        {
            if (this.backupPath != null)
            {
                if (LogExtensions.IsVerboseEnabled(logger))
                {
                    logger.VerboseFormat("Deleting backup... (path={0})", this.backupPath);
                }

                this.Delete(this.backupPath);
                this.backupPath = null;
            }
        }
    }
}
