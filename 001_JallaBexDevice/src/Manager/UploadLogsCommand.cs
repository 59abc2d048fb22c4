/*
 * Builds a zip archive in memory from diagnostic sources and passes its bytes to the service's
 * UploadLogs. If that fails, it sends a command event carrying an error key instead. The sources
 * are optional Windows event log exports, a settings summary, log files of several installed
 * services and of one application, and a versions.txt entry. Each Add method catches its own
 * exceptions and rethrows only when its optional flag is false, so a missing optional component
 * only drops its entries. Dated log files are kept only when their name ends with a day between
 * from and to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

using JallaBex.Device.API;
using JallaBex.Support;
using JallaBex.Updater;

namespace JallaBex.Device.Manager
{
    public class UploadLogsCommand : ServiceCommand<IDeviceManagerService>
    {
        /// <summary>
        /// Suffix of rotated log files; for a given day it yields
        /// ".&lt;year&gt;-&lt;month&gt;-&lt;day&gt;.log.gz", and a file is matched when its name
        /// ends with that day's suffix.
        /// </summary>
        private const string FileNameFormat = ".{0:yyyy-MM-dd}.log.gz";

        private readonly ISettingsService settingsService;

        /// <summary>
        /// When true, the Application and System event channels are exported into the root of the
        /// archive.
        /// </summary>
        private readonly bool includeEvents;

        /// <summary>
        /// Bounds for EndsWithRange: days are tried from the exact ticks of from, one day at a
        /// time, while not later than to.
        /// </summary>
        private readonly DateTime from;
        private readonly DateTime to;

        public UploadLogsCommand(IDeviceManagerService service, ISettingsService settingsService, long id, long optlock, DateTime from, DateTime to, bool includeEvents)
            : base(service, id, optlock)
        {
            this.settingsService = settingsService;
            this.includeEvents = includeEvents;

            this.from = from;
            this.to = to;
        }

        /// <summary>
        /// Always reports true, even when UploadLogs throws; UploadLogs reports its own failures,
        /// so this catch only logs what escapes it, such as a failing SendCommandEvent.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                UploadLogs();
            }
            catch (Exception e)
            {
                logger.Error("Error executing command!", e);
            }

            return true;
        }

        private void UploadLogs()
        {
            // One event object serves both outcomes: it goes with the archive on success and
            // carries the error key on failure, tagged with this command's Id.
            UploadLogsEventDto commandEvent = new UploadLogsEventDto
            {
                CommandId = Id
            };

            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    // leaveOpen is true so the MemoryStream outlives the archive; the archive is
                    // complete only once this using block disposes it, which is why the upload
                    // happens after the block.
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    {
                        if (includeEvents)
                        {
                            AddEventLogs(archive, "Application", true);
                            AddEventLogs(archive, "System", true);
                        }

                        // Collects one line per component whose logs were actually added; it is
                        // written as the last entry, after every source has run.
                        using (StringWriter versions = new StringWriter())
                        {
                            AddSettings(archive, "settings.txt", true);

                            AddCdiLogs(archive, "CDI", SearchOption.AllDirectories, true, versions);
                            AddDirectConnectLogs(archive, "LORRIVEX DIRECT.Connect", SearchOption.AllDirectories, true, versions);

                            AddServiceLogs(archive, UpdaterServiceProvider.ServiceName, FileNameFormat, SearchOption.TopDirectoryOnly, true, versions);
                            AddApplicationLogs(archive, ApplicationInfo.BrandAssemblyPrefix + ".Device.Manager.Client", FileNameFormat, SearchOption.TopDirectoryOnly, true, versions);
                            // The only source with optional false: if this service is missing or
                            // its logs fail, the exception reaches the outer catch and an error
                            // event is sent instead of the archive.
                            AddServiceLogs(archive, DeviceManagerServiceProvider.ServiceName, FileNameFormat, SearchOption.TopDirectoryOnly, false, versions);
       
                            AddText(archive, "versions.txt", versions.ToString());
                        }
                    }

                    service.UploadLogs(commandEvent, stream.ToByteArray());
                }
            }
            catch (Exception e)
            {
                // The archive is discarded here; only the error key is reported back.
                logger.Error("Error uploading log files!", e);

                commandEvent.AddError("errormessage.unknown.error");
                service.SendCommandEvent(commandEvent);
            }
        }

        /// <summary>
        /// Finds the executable, first from a running process, otherwise by searching the company
        /// folder under Program Files. Then it derives the data folder from the file's version info
        /// through StorageManager and adds matching logs under a folder named after the assembly
        /// title.
        /// </summary>
        private void AddApplicationLogs(ZipArchive archive, string processName, string format, SearchOption options, bool optional, TextWriter versions)
        {
            try
            {
                string path = null;

                // If processes from more than one executable path remain after Distinct,
                // SingleOrDefault throws and the catch below decides by optional.
                Process process = Process.GetProcessesByName(processName).Distinct(p => p.GetModuleFileName()).SingleOrDefault();
                if (process != null)
                {
                    path = process.GetModuleFileName();
                }
                else
                {
                    // A SortedSet drops the second root when both special folders resolve to the
                    // same path, and fixes the search order.
                    SortedSet<string> roots = new SortedSet<string>
                    {
                        PathUtils.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ApplicationInfo.Company)
                    };

                    if (Environment.Is64BitOperatingSystem)
                    {
                        roots.Add(PathUtils.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), ApplicationInfo.Company));
                    }

                    foreach (string root in roots)
                    {
                        if (Directory.Exists(root))
                        {
                            // FirstOrDefault stops the lazy recursive search at the first match.
                            path = EnumerateFiles(root, processName + ".exe", SearchOption.AllDirectories).FirstOrDefault();

                            if (path != null)
                            {
                                break;
                            }
                        }
                    }

                    // Not finding the application only warns and returns, with no versions line,
                    // even when optional is false.
                    if (path == null)
                    {
                        logger.WarnFormat("Application '{0}' not found!", processName);

                        return;
                    }
                }

                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);

                string basePath = StorageManager.GetFolderPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), versionInfo.GetAssemblyTitle(), versionInfo.CompanyName, versionInfo.ProductVersion);
                AddFiles(archive, versionInfo.GetAssemblyTitle(), GetLogs(basePath, format, options));

                versions.WriteLine(processName + ": " + versionInfo.FileVersion);
            }
            catch (Exception e)
            {
                if (!optional)
                {
                    throw;
                }

                logger.Error(string.Format("Unable to add logs for application '{0}'!", processName), e);
            }
        }

        /// <summary>
        /// Same folder derivation and entry layout as AddApplicationLogs, but the executable comes
        /// from the installed service's GetImagePath.
        /// </summary>
        private void AddServiceLogs(ZipArchive archive, string serviceName, string format, SearchOption options, bool optional, TextWriter versions)
        {
            try
            {
                ServiceController controller;
                // TryGetService throws when a non-optional service is missing, so false here means
                // an optional service is absent.
                if (!TryGetService(serviceName, optional, out controller))
                {
                    return;
                }

                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(controller.GetImagePath());

                string basePath = StorageManager.GetFolderPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), versionInfo.GetAssemblyTitle(), versionInfo.CompanyName, versionInfo.ProductVersion);
                AddFiles(archive, versionInfo.GetAssemblyTitle(), GetLogs(basePath, format, options));

                versions.WriteLine(serviceName + ": " + versionInfo.FileVersion);
            }
            catch (Exception e)
            {
                if (!optional)
                {
                    throw;
                }

                logger.Error(string.Format("Unable to add logs for service '{0}'!", serviceName), e);
            }
        }

        /// <summary>
        /// Takes every *.log file under CommonApplicationData, then the product name, then Logs,
        /// through the GetLogs overload without a date filter.
        /// </summary>
        private void AddCdiLogs(ZipArchive archive, string targetPath, SearchOption options, bool optional, TextWriter versions)
        {
            try
            {
                ServiceController controller;
                if (!TryGetService("GoD.CDI", optional, out controller))
                {
                    return;
                }

                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(controller.GetImagePath());

                string basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string logsPath = PathUtils.Combine(basePath, versionInfo.ProductName, "Logs");

                AddFiles(archive, targetPath, GetLogs(logsPath, options));

                versions.WriteLine("CDI: " + versionInfo.FileVersion);
            }
            catch (Exception e)
            {
                if (!optional)
                {
                    throw;
                }

                logger.Error("Unable to add logs for CDI!", e);
            }
        }

        private void AddDirectConnectLogs(ZipArchive archive, string targetPath, SearchOption options, bool optional, TextWriter versions)
        {
            try
            {
                ServiceController controller;
                if (!TryGetService("LORRIVEXDirect.Connect", optional, out controller))
                {
                    return;
                }

                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(controller.GetImagePath());

                // The logs folder sits beside the service executable, and rotated files end in
                // ".log.<date>" rather than FileNameFormat.
                string basePath = Path.GetDirectoryName(versionInfo.FileName);
                string logsPath = PathUtils.Combine(basePath, "Logs");

                AddFiles(archive, targetPath, GetLogs(logsPath, ".log.{0:yyyy-MM-dd}", options));

                versions.WriteLine("LORRIVEX.DirectConnect: " + versionInfo.FileVersion);
            }
            catch (Exception e)
            {
                if (!optional)
                {
                    throw;
                }

                logger.Error("Unable to add logs for LORRIVEX.DirectConnect!", e);
            }
        }

        /// <summary>
        /// Exports the whole channel, through the "*" query, into a temporary .evtx file and copies
        /// it into the archive under the channel name.
        /// </summary>
        private void AddEventLogs(ZipArchive archive, string channel, bool optional)
        {
            try
            {
                string fileName = channel + ".evtx";
                string tempFileName = PathUtils.Combine(Path.GetTempPath(), fileName);

                // Removing an earlier file first means the copied entry can only come from this
                // export.
                if (File.Exists(tempFileName))
                {
                    File.Delete(tempFileName);
                }

                // A zero session handle targets the local computer, and ChannelPath makes the path
                // a channel name; SetLastError on the import lets a failure become a
                // Win32Exception with the native error code.
                if (!EvtExportLog(IntPtr.Zero, channel, "*", tempFileName, EventExportLogFlags.ChannelPath))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                AddFile(archive, tempFileName, fileName);
            }
            catch (Exception e)
            {
                if (!optional)
                {
                    throw;
                }

                logger.Error(string.Format("Unable to add event logs for channel '{0}'!", channel), e);
            }
        }

        private void AddSettings(ZipArchive archive, string entryName, bool optional)
        {
            try
            {
                // Only the domain and label are written, as a small UTF-8 text entry.
                Settings settings = settingsService.Load();

                StringBuilder builder = new StringBuilder();
                builder.AppendLine("Domain: " + settings.Domain);
                builder.AppendLine("Name: " + settings.Label);

                AddText(archive, entryName, builder.ToString());
            }
            catch (Exception e)
            {
                if (!optional)
                {
                    throw;
                }

                logger.Error("Unable to add settings!", e);
            }
        }

        private List<string> GetLogs(string path, SearchOption options)
        {
            // Takes all *.log files with no date filter.
            return Directory.EnumerateFiles(path, "*.log", options).ToList();
        }

        private List<string> GetLogs(string path, string format, SearchOption options)
        {
            // A file ending in ".log" is always kept; any other file is kept only if its name ends
            // with the format applied to a day in the range.
            return Directory.EnumerateFiles(path, "*.*", options).Where(fileName => fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || EndsWithRange(fileName, format, from, to)).ToList();
        }

        /// <summary>
        /// Only the file name is kept under targetPath, so subfolder structure is dropped and
        /// same-named files from different subfolders become entries with the same name.
        /// </summary>
        private static void AddFiles(ZipArchive archive, string targetPath, IEnumerable<string> listFiles)
        {
            foreach (string fileName in listFiles)
            {
                string entryName = Path.GetFileName(fileName);
                string path = PathUtils.Combine(targetPath, entryName);

                AddFile(archive, fileName, path);
            }
        }

        private static void AddFile(ZipArchive archive, string path, string entryName)
        {
            // The wide sharing lets the copy open log files that running processes still write to,
            // rotate or delete.
            using (FileStream source = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (Stream target = archive.CreateEntry(entryName).Open())
            {
                source.CopyTo(target);
            }
        }

        private static void AddText(ZipArchive archive, string entryName, string content)
        {
            using (Stream stream = archive.CreateEntry(entryName).Open())
            using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.Write(content);
            }
        }

        #region Helpers

        /// <summary>
        /// Values for the flags argument of EvtExportLog; only ChannelPath is passed here.
        /// </summary>
        [Flags]
        private enum EventExportLogFlags
        {
            ChannelPath = 0x1,
            LogFilePath = 0x2,
            TolerateQueryErrors = 0x1000
        }

        #endregion

        #region Native Methods

        [DllImport("wevtapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool EvtExportLog(IntPtr sessionHandle, string path, string query, string targetPath, [MarshalAs(UnmanagedType.I4)]EventExportLogFlags flags);

        #endregion

        /// <summary>
        /// The time of day in from carries into every date tried. With from at 10:00 on day 1 and
        /// to at 08:00 on day 3, days 1 and 2 are tried, but day 3 at 10:00 exceeds to and is
        /// skipped. If from is later than to, nothing matches.
        /// </summary>
        private static bool EndsWithRange(string input, string format, DateTime from, DateTime to)
        {
            for (DateTime date = new DateTime(from.Ticks); date <= to; date = date.AddDays(1))
            {
                string name = string.Format(format, date);

                if (input.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Yields the files of subdirectories first, recursively, then the directory's own files; a
        /// directory that denies access contributes nothing.
        /// </summary>
        private static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
        {
            try
            {
                IEnumerable<string> paths = Enumerable.Empty<string>();

                if (searchOption == SearchOption.AllDirectories)
                {
                    paths = Directory.EnumerateDirectories(path).SelectMany(directory => EnumerateFiles(directory, searchPattern, searchOption));
                }

                return paths.Concat(Directory.EnumerateFiles(path, searchPattern));
            }
            catch (UnauthorizedAccessException)
            {
                return Enumerable.Empty<string>();
            }
        }


        private static bool TryGetService(string serviceName, bool optional, out ServiceController controller)
        {
            // Looks for an exact, case-sensitive match on the service name among the installed
            // services.
            controller = ServiceController.GetServices().FirstOrDefault(service => service.ServiceName == serviceName);

            if (controller == null)
            {
                if (!optional)
                {
                    throw new Exception("Service '" + serviceName + "' not found!");
                }

                return false;
            }

            return true;
        }
    }
}
