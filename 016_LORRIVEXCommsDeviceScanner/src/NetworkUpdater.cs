/*
 * Pushes modified device configurations to devices on a background worker and reports each step
 * back through events. Update copies the devices into a queue, stamps each with its queue time and
 * starts the worker; Update calls made while it is busy are ignored. OnDoWork drains the queue,
 * sending progress reports that use four fixed large values as step markers and any other value as
 * the seconds left of a device's 60-second window. OnProgressChanged turns these reports into the
 * public events. UpdateCompleted is raised when the worker ends, whether it finished, was
 * cancelled or failed.
 */
using LORRIVEX.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace LORRIVEX.Comms.DeviceScanner
{
    public class NetworkUpdater
    {
        public delegate void DeviceUpdatedEventHandler(DeviceConfiguration device, int secondsLeftUntilTimeOut);
        public delegate void DeviceUpdatingEventHandler(DeviceConfiguration device);
        public delegate void DeviceUpdatingStatusEventHandler(DeviceConfiguration device,string status);
        public delegate void UpdateDone();

        private readonly BackgroundWorker _worker;
        /// <summary>
        /// Filled by Update before the worker starts and then used only by OnDoWork; restarting
        /// devices are put back at the end.
        /// </summary>
        private Queue<DeviceConfiguration> _deviceQueue;
        /// <summary>
        /// Time each device was first queued; the 60-second restart window and the countdown are
        /// measured from it.
        /// </summary>
        private Dictionary<DeviceConfiguration, DateTime> _deviceTimes;

        public Boolean IsBusy
        {
            get { return _worker.IsBusy; }
        }

        public event DeviceUpdatedEventHandler DeviceUpdated;
        public event DeviceUpdatingEventHandler DeviceUpdating;
        public event DeviceUpdatingStatusEventHandler DeviceUpdatingStatus;
        public event UpdateDone UpdateCompleted;

        #region Constructor / Destructor

        public NetworkUpdater()
        {
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += new DoWorkEventHandler(OnDoWork);
            _worker.ProgressChanged += new ProgressChangedEventHandler(OnProgressChanged);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnRunWorkerCompleted);
        }

        #endregion Constructor / Destructor

        #region Commands

        public void Update(GeneralSettings settings,NetworkConfiguration network)
        {
            if (!_worker.IsBusy)
            {
                // The queue is a snapshot, so devices added to the network after this call are not
                // part of this run.
                _deviceQueue = new Queue<DeviceConfiguration>(network.Devices);
                _deviceTimes = new Dictionary<DeviceConfiguration, DateTime>();
                foreach (DeviceConfiguration device in _deviceQueue)
                {
                    _deviceTimes[device] = DateTime.Now;
                }
                _worker.RunWorkerAsync(settings);
            }
        }

        public void Update(GeneralSettings settings,DeviceConfiguration device)
        {
            if (!_worker.IsBusy)
            {
                _deviceQueue = new Queue<DeviceConfiguration>();
                _deviceQueue.Enqueue(device);

                _deviceTimes = new Dictionary<DeviceConfiguration, DateTime>();
                _deviceTimes[device] = DateTime.Now;
                _worker.RunWorkerAsync(settings);
            }
        }

        /// <summary>
        /// Only requests cancellation; the worker stops before the next device, not during one, and
        /// UpdateCompleted still follows.
        /// </summary>
        public void Stop()
        {
            if (_worker.IsBusy) { _worker.CancelAsync(); }
        }
        #endregion Commands

        #region Background Worker

        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            GeneralSettings settings = null;
            LORRIVEXNetwork network = null;
            DeviceConfiguration device = null;
            Int32 progress = 0;
            Boolean success = false;
            DateTime startTime;

            System.Net.NetworkInformation.UnicastIPAddressInformation[] addressArray = null;
            List<System.Net.NetworkInformation.UnicastIPAddressInformation> addresslist = null;
                        
            settings = (e.Argument as GeneralSettings);
            ApplicationLogger.LogInformation(String.Format("Start update from {0}", settings.IPAddress));
            
            // The address array is built once for the whole run from the filtered IPv4 list, so
            // interface changes during the run are not seen.
            if (settings.UseAllNetworkInterfaces)
            {
                addresslist = NetworkConfiguration.GetUnicastIPAddressList();
                
                addressArray = new System.Net.NetworkInformation.UnicastIPAddressInformation[addresslist.Count];
                for (int i = 0; i < addressArray.Length; i++)
                {
                    addressArray[i] = addresslist[i];
                }
            }
            


            try
            {
                while (_deviceQueue.Count > 0)
                {
                    // Cancellation is checked once per dequeued device; returning here skips the
                    // finished log entry.
                    if (_worker.CancellationPending)
                    {
                        ApplicationLogger.LogInformation(String.Format("Cancelled update from {0}", settings.IPAddress));
                        e.Cancel = true;
                        return;
                    }
                    device = _deviceQueue.Dequeue();
                    // Devices without changes are dropped from the queue without any report.
                    if (device.IsModified)
                    {
                        // 99999, 88888, 77777 and 66666 are step markers decoded by
                        // OnProgressChanged, not percentages. They stay apart from countdown
                        // values, which are at most 60.
                        _worker.ReportProgress(99999, device);

                        _worker.ReportProgress(88888, device);
                        network = new LORRIVEXNetwork(settings, 1, 1);
                        // The IP-based update is tried first, and the other update call is used
                        // only when it reports failure.
                        success = network.UpdateDeviceByIP(device, 2);
                        if (!success)
                        {
                            success = network.UpdateDevice(device, 2);
                        }
                        _worker.ReportProgress(77777, device);
                        startTime = _deviceTimes[device];

                        // A restarting device goes back in the queue while fewer than 60 seconds
                        // have passed since it was first queued, so it is updated again later.
                        // After that its time entry is dropped.
                        if (device.IsRestarting)
                        {
                            if (_deviceTimes[device].AddSeconds(60) > DateTime.Now)
                            {
                                _deviceQueue.Enqueue(device);
                            }
                            else
                            {
                                _deviceTimes.Remove(device);
                            }
                        }
                        
                        // Refresh runs only after a successful update to a device with a known
                        // address. A failing refresh is logged, and the loop goes on with the next
                        // device.
                        if(success && device.LastKnownAddress != null){
                            try
                            {
                                if (settings.UseAllNetworkInterfaces)
                                {
                                    network.RefreshDevice(device, addressArray);
                                }
                                else
                                {
                                    network.RefreshDevice(device);
                                }
                            }
                            catch (Exception ex)
                            {
                                ApplicationLogger.LogInformation(String.Format("Error while refreshing the device: {0}", ex.Message));
                            }
                        }
                        _worker.ReportProgress(66666, device);

                        // Seconds left of the 60-second window; negative after the window.
                        progress = (int)(startTime.AddSeconds(60) - DateTime.Now).TotalSeconds;
                        // Example: a device first queued 15 seconds ago reports 45, which reaches
                        // DeviceUpdated as its seconds-left argument.
                        _worker.ReportProgress(progress, device);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other error ends the run, leaving the rest of the queue unprocessed, and
                // goes to the console rather than the application log.
                Console.WriteLine("Finished update with an error: {0}", ex.Message);
            }
            ApplicationLogger.LogInformation(String.Format("Finished update from {0}", settings.IPAddress));
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it when that thread has a
        /// synchronization context, such as a UI thread, so handlers can touch UI there. A marker
        /// whose event has no subscriber raises nothing.
        /// </summary>
        protected void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Int32 value = 0;

            value = e.ProgressPercentage;
            if (value == 99999) {
                if (DeviceUpdating != null) {
                    DeviceUpdating(e.UserState as DeviceConfiguration);
                    return;
                }
            }
            else if (value == 88888) {
                if (DeviceUpdatingStatus != null) { DeviceUpdatingStatus(e.UserState as DeviceConfiguration, "- Start update process"); return; }
            }
            else if (value == 77777) {
                if (DeviceUpdatingStatus != null) { DeviceUpdatingStatus(e.UserState as DeviceConfiguration, "- Refresh device"); return;  }
            }
            else if (value == 66666)
            {
                if (DeviceUpdatingStatus != null) { DeviceUpdatingStatus(e.UserState as DeviceConfiguration, "- Finish update process"); return; }
            }
            else
            {
                if (DeviceUpdated != null) { DeviceUpdated(e.UserState as DeviceConfiguration, e.ProgressPercentage); }
            }
        }

        /// <summary>
        /// Raised without looking at e.Cancelled or e.Error, so handlers cannot tell a finished run
        /// from a cancelled or failed one.
        /// </summary>
        protected void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (UpdateCompleted != null) { UpdateCompleted(); }
        }

        #endregion Background Worker
    }
}
