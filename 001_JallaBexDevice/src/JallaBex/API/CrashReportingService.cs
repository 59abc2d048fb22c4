/*
 * Uploads crash report files from a directory on a background task, deleting each file once its
 * report has been posted. It does nothing while no base URL is set or no network is available.
 */
using RestSharp;
using JallaBex.API;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.Exceptions;
using System.IO;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System;

namespace JallaBex.API
{
    public class CrashReportingService : RestService, ICrashReportingService
    {
        public CrashReportingService(ISettingsService settingsService, EventBroker eventBroker) : base(settingsService, eventBroker)
        {
        }

        public Task SendReportsAsync(string path)
        {
            return Task.Run(() =>
            {
                // Skipped files stay on disk and are picked up by a later call.
                if (BaseUrl == null || !NetworkInterface.GetIsNetworkAvailable())
                    return;

                logger.Info("Start sending error reports...");
                string[] files = GetFiles(path);
                foreach (string file in files)
                {
                    try
                    {
                        string filename = Path.GetFileName(file);
                        logger.InfoFormat("Error report found: {0}", filename);

                        // The using block closes the file before File.Delete runs.
                        using (var stream = File.OpenRead(file))
                        {
                            var errorReport = CrashReport.Deserialize(stream);

                            SendReport(errorReport);
                        }

                        // Error report is sent - Delete
                        File.Delete(file);
                        logger.InfoFormat("Error report sent and deleted: {0}", filename);
                    }
                    catch (Exception e)
                    {
                        // One bad file is logged and left in place, and the loop goes on with the
                        // rest.
                        logger.Error("Error processing error report!", e);
                    }
                }
            });
        }

        private void SendReport(CrashReport errorReport)
        {
            var request = CreateRequest("/rest-api/log/devicemanager", Method.POST);
            request.AddBody(errorReport);

            Execute(request);
        }

        /// <summary>
        /// Returns an empty array when the directory does not exist, so the loop runs zero times.
        /// </summary>
        private static string[] GetFiles(string path)
        {
            try
            {
                return Directory.GetFiles(path);
            }
            catch (DirectoryNotFoundException)
            {
                return new string[0];
            }
        }
    }
}
