/*
 * Works out the updater's folders under the user's application-data directory once per process.
 * The static constructor sets both paths and creates only DeviceUpdaterFolder; DownloadFolder is
 * computed here but not created.
 */
using System;
using System.Net.NetworkInformation;
using System.IO;

namespace LORRIVEX.DeviceUpdater.Data
{ 
    public class GlobalConstants
    {
        public static readonly string DeviceUpdaterFolder;
        public static readonly string DownloadFolder;

        static GlobalConstants()
        {
            string AppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            DeviceUpdaterFolder = Path.Combine(AppDataDir, "LORRIVEX\\LORRIVEX DeviceUpdater");
            DownloadFolder = Path.Combine(AppDataDir, "LORRIVEX\\Updater");
            // Failures are swallowed so the static constructor cannot throw. A throwing type
            // initializer would make every later access to GlobalConstants fail with
            // TypeInitializationException.
            try
            {
                Directory.CreateDirectory(DeviceUpdaterFolder);
            }
            catch (Exception)
            {
            }
        }
    }
}
