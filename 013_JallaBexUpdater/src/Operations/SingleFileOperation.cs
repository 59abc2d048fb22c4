/*
 * Implements the FileSystemOperation primitives for a single file using File.Copy, File.Exists and
 * File.Delete.
 */
using log4net;
using System.IO;

namespace JallaBex.Updater.Operations
{

    public abstract class SingleFileOperation : FileSystemOperation
    {
        public SingleFileOperation(string path)
            : base(path)
        {
        }

        protected override void Copy(string sourcePath, string destPath, bool overwrite)
        {
            if (logger.IsVerboseEnabled())
            {
                logger.VerboseFormat("Copy file... (source={0}, destination={1})", sourcePath, destPath);
            }

            File.Copy(sourcePath, destPath, overwrite);
        }

        protected override bool Exists(string path)
        {
            return File.Exists(path);
        }

        protected override void Delete(string path)
        {
            if (logger.IsVerboseEnabled())
            {
                logger.VerboseFormat("Delete file... (path={0})", path);
            }

            File.Delete(path);
        }

        /// <summary>
        /// Returns the empty temp file that Path.GetTempFileName creates. CreateBackup copies over
        /// it with overwrite true, which it needs because that file already exists.
        /// </summary>
        protected override string GetTempFileName()
        {
            return Path.GetTempFileName();
        }
    }
}
