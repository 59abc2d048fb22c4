/*
 * Public scan methods set _asynchronousExecution and _singleRun, mark the scanner busy, then call
 * ScanNetwork for one interface or ScanAllNetworks for every up IPv4 address, either directly or
 * on a thread-pool thread. ScanAllNetworks builds settings for each address, divides the timeout
 * among the addresses and calls ScanNetwork for each. ScanNetwork forwards each LORRIVEXNetwork's
 * events through the On* methods. In asynchronous mode the busy flag stays set until
 * OnScanCompleted or OnScanFailed clears it, and events are raised on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace LORRIVEX.Comms.DeviceScanner
{
    /// <summary>
    /// Scans the network for devices through one LORRIVEXNetwork per interface and collects their
    /// replies in FoundDevices. Only one scan runs at a time, guarded by IsBusy.
    /// </summary>
    public class LORRIVEXNetworkScanner
    {
        #region Variables
        private List<DeviceConfiguration> _foundDevices;
        /// <summary>
        /// Read and written only through IsBusy under _threadSemaphore.
        /// </summary>
        private Boolean _bussy;
        /// <summary>
        /// These two flags are shared by whichever scan is running. In ScanNetwork and
        /// ScanAllNetworks they decide whether results are reported by event or returned, whether
        /// the list is cleared per interface, and whether errors are rethrown.
        /// </summary>
        private Boolean _asynchronousExecution;
        private Boolean _singleRun = true;
        private object _threadSemaphore = new object();
        /// <summary>
        /// Used by ScanAllNetworks only when it is given no settings; clamped by the ScanTimeout
        /// setter.
        /// </summary>
        private Int32 _scanTimeout = 2000;
        /// <summary>
        /// Set by Stop and checked between addresses in ScanAllNetworks. ScanAllNetworks resets it
        /// at the start, so a Stop issued before a scan begins has no effect.
        /// </summary>
        private Boolean _stopScanning;
        #endregion

        #region Properties

        ///<summary>
        ///Getting all found devices.
        ///</summary>
        public List<DeviceConfiguration> FoundDevices
        {
            get { return _foundDevices; }
        }

        ///<summary>
        ///Getting or setting scan time. Minimum value is 50ms, and maximum 30000ms.
        ///</summary>
        public Int32 ScanTimeout
        {
            get
            {
                return _scanTimeout;
            }
            set
            {
                // Values from 51 to 30000 are kept; anything else is clamped, so 40 or 50 becomes
                // 50 and 45000 becomes 30000.
                if (value > 50 && value < 30001)
                {
                    _scanTimeout = value;
                }
                else
                {
                    if (value < 51)
                    {
                        _scanTimeout = 50;
                    }
                    else if (value > 30000)
                    {
                        _scanTimeout = 30000;
                    }
                }
            }
        }

        ///<summary>
        ///Get flag if is application busy.
        ///</summary>
        public Boolean IsBusy
        {
            get
            {
                lock (_threadSemaphore)
                {
                    return _bussy;
                }
            }
            set
            {
                lock (_threadSemaphore)
                {
                    _bussy = value;
                }
            }
        }
        #endregion

        #region Events
        public delegate void DeviceDiscovered(Int32 deviceFoundCount, DeviceConfiguration device);
        public event DeviceDiscovered DeviceFound;

        public delegate void ScanDone(Int32 deviceFoundCount, DeviceConfiguration[] devices, int interfaceIndex, int interfacesCount);
        public event ScanDone ScanCompleted;

        public delegate void ScanException(Exception ex);
        public event ScanException ScanFailed;
        #endregion

        #region Implementation

        /// <summary>
        /// Inside this class the name NetworkInterfaceData refers to this nested struct, not to the
        /// NetworkInterfaceData type that GeneralSettings builds with a constructor.
        /// </summary>
        public struct NetworkInterfaceData
        {
            public UnicastIPAddressInformation Ip;
            public NetworkInterface Interface;
        }

        /// <summary>
        /// Main class constructor.
        /// </summary>
        public LORRIVEXNetworkScanner()
        {
            _foundDevices = new List<DeviceConfiguration>();
        }

        ///<summary>
        ///Synchronous network scanning for devices
        ///</summary>
        public DeviceConfiguration[] Scan(GeneralSettings settings)
        {
            DeviceConfiguration[] retVal = null;
            // A call while busy returns null at once. A failure is rethrown by ScanNetwork in
            // synchronous single runs, logged here, and also yields null; IsBusy is reset after
            // the try either way.
            if (!IsBusy)
            {
                try
                {
                    IsBusy = true;
                    _asynchronousExecution = false;
                    _singleRun = true;
                    ScanNetwork(settings);
                    retVal = _foundDevices.ToArray();
                }
                catch (Exception ex)
                {
                    LORRIVEX.Logging.ApplicationLogger.LogError("", ex);
                }
                IsBusy = false;
            }
            return retVal;
        }

        ///<summary>
        ///Synchronous network scanning for all devices
        ///It is assumed that all connected devices are in default configuration
        ///</summary>
        public DeviceConfiguration[] ScanAll()
        {
            DeviceConfiguration[] retVal = null;
            if (!IsBusy)
            {
                try
                {
                    IsBusy = true;
                    _asynchronousExecution = false;
                    _singleRun = false;
                    ScanAllNetworks(null);
                    retVal = _foundDevices.ToArray();
                }
                catch (Exception ex)
                {
                    LORRIVEX.Logging.ApplicationLogger.LogError("", ex);
                }
                IsBusy = false;
            }
            return retVal;
        }

        ///<summary>
        ///Synchronous network scanning for all devices
        ///</summary>
        public DeviceConfiguration[] ScanAll(GeneralSettings settings)
        {
            DeviceConfiguration[] retVal = null;
            if (!IsBusy)
            {
                try
                {
                    IsBusy = true;
                    _asynchronousExecution = false;
                    _singleRun = false;
                    ScanAllNetworks(settings);
                    retVal = _foundDevices.ToArray();
                }
                catch (Exception ex)
                {
                    LORRIVEX.Logging.ApplicationLogger.LogError("", ex);
                }
                IsBusy = false;
            }
            return retVal;
        }

        ///<summary>
        ///Asynchronous network scanning for devices
        ///</summary>
        public void ScanAsync(GeneralSettings settings)
        {
            if (!IsBusy)
            {
                // IsBusy is set before queuing so that a second call returns without starting
                // another scan. The caller gets results only through the events, which clear
                // IsBusy on the worker thread.
                IsBusy = true;
                _asynchronousExecution = true;
                _singleRun = true;
                ThreadPool.QueueUserWorkItem(this.ScanNetwork, settings);
                Thread.Sleep(10);
            }
        }
        ///<summary>
        ///Asynchronous network scanning for devices
        ///It assumes that all device are in default configuration
        ///</summary>
        public void ScanAllAsync()
        {
            if (!IsBusy)
            {
                IsBusy = true;
                _asynchronousExecution = true;
                _singleRun = false;
                // This WaitCallback overload passes null state, so ScanAllNetworks runs without
                // global settings, as ScanAll() does.
                ThreadPool.QueueUserWorkItem(this.ScanAllNetworks);
                Thread.Sleep(10);
            }
        }

        ///<summary>
        ///Asynchronous network scanning for devices
        ///</summary> 
        public void ScanAllAsync(GeneralSettings settings)
        {
            if (!IsBusy)
            {
                IsBusy = true;
                _asynchronousExecution = true;
                _singleRun = false;
                ThreadPool.QueueUserWorkItem(this.ScanAllNetworks, settings);
                Thread.Sleep(10);
            }
        }

        ///<summary>
        ///Stopping network scan only on ScanAllNetwork method
        ///</summary>
        public void Stop()
        {
            lock (this)
            {
                _stopScanning = true;
            }
        }

        ///<summary>
        ///Main method for network scanning (called by worker threads).
        ///</summary> 
        private void ScanNetwork(object state)
        {
            // Matches the WaitCallback signature used by ThreadPool and reports the run as
            // interface 1 of 1.
            ScanNetwork(state, 1, 1);
        }
        private void ScanNetwork(object state, int interfaceIndex, int interfacesCount)
        {
            LORRIVEXNetwork network = null;
            GeneralSettings settings = null;
            try
            {
                // A null or non-GeneralSettings state leaves settings null; the log call below
                // then throws NullReferenceException, which is handled by the catch.
                settings = state as GeneralSettings;
                LORRIVEX.Logging.ApplicationLogger.LogInformation(string.Format("Start scan from {0}", settings.IPAddress));
                network = new LORRIVEXNetwork(settings, _asynchronousExecution, _singleRun, interfaceIndex, interfacesCount);
                // Handlers are attached before GetDevices so that events raised during the scan
                // reach this scanner's subscribers.
                network.DeviceFound += OnDeviceFound;
                network.ScanCompleted += OnScanCompleted;
                network.ScanFailed += OnScanFailed;
                // Only single runs clear the list here; ScanAllNetworks clears it once before its
                // loop, so results from every address accumulate.
                if (_singleRun == true)
                {
                    _foundDevices.Clear();
                }
                network.GetDevices();
                _foundDevices.AddRange(network.FoundDevices);
                LORRIVEX.Logging.ApplicationLogger.LogInformation(string.Format("Finished scan from {0}, found {1} devices", settings.IPAddress, _foundDevices.Count));
                // Asynchronous single runs report completion here with the full list, which also
                // clears IsBusy. In multi-address runs ScanAllNetworks reports once, after its
                // loop.
                if (_asynchronousExecution && _singleRun)
                {
                    OnScanCompleted(_foundDevices.Count, _foundDevices.ToArray(), interfaceIndex, interfacesCount);
                }
            }
            catch (Exception ex)
            {
                LORRIVEX.Logging.ApplicationLogger.LogError("", ex);
                // Errors are routed by mode: asynchronous single runs raise ScanFailed and
                // synchronous single runs rethrow to Scan. During ScanAllNetworks errors are only
                // logged, so the remaining addresses are still scanned.
                if (_asynchronousExecution && _singleRun)
                {
                    OnScanFailed(ex);
                }
                else if (_singleRun)
                {
                    throw;
                }
            }
        }

        ///<summary>
        ///Main method for network scanning (called by worker threads).
        ///</summary>
        private void ScanAllNetworks(object state)
        {
            GeneralSettings globalSettings = null;
            try
            {
                globalSettings = state as GeneralSettings;
            }
            catch
            {
            }

            GeneralSettings settings = null;
            List<NetworkInterfaceData> addresses = null;
            _stopScanning = false;
            double timeout = 0;
            try
            {
                // One settings object is created here, and its constructor enumerates adapters
                // again. It is overwritten for each address before ScanNetwork receives it.
                settings = new GeneralSettings();
                addresses = new List<NetworkInterfaceData>();
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {

                                addresses.Add(new NetworkInterfaceData
                                {
                                    Interface = networkInterface,
                                    Ip = ip
                                });
                            }
                        }
                    }
                }
                _foundDevices.Clear();

                // Both operands are Int32, so the split uses integer division before conversion to
                // double: 2000 ms over 3 addresses gives 666 ms each. With no qualifying address
                // Count is zero, the division throws DivideByZeroException, and the catch below
                // handles it with nothing found.
                timeout = globalSettings != null ? globalSettings.NetworkScanTimeout / addresses.Count : this.ScanTimeout / addresses.Count;
                var index = 1;
                foreach (NetworkInterfaceData data in addresses)
                {

                    if (!_stopScanning)
                    {
                        settings.InterfaceName = data.Interface.Name;
                        settings.IPAddress = data.Ip.Address;
                        settings.SubnetMask = globalSettings != null ? globalSettings.SubnetMask : "0.0.0.0";
                        settings.MACAddress = globalSettings != null ? globalSettings.MACAddress : "";
                        settings.UseAdvancedInterfaceSettings = true;
                        settings.NetworkScanTimeout = (int)timeout;
                        settings.LastScanTime = globalSettings != null ? globalSettings.LastScanTime : DateTime.Now;

                        ScanNetwork(settings, index, addresses.Count);
                    }
                    // index advances even for skipped addresses, so it keeps matching each
                    // address's position out of addresses.Count.
                    index++;
                }
                if (_asynchronousExecution)
                {
                    // The combined result is reported as interface 1 of 1 after all addresses,
                    // which also clears IsBusy; synchronous ScanAll returns FoundDevices instead.
                    OnScanCompleted(_foundDevices.Count, _foundDevices.ToArray(), 1, 1);
                }
            }
            catch (Exception ex)
            {
                LORRIVEX.Logging.ApplicationLogger.LogError("", ex);
                // Only asynchronous runs report the failure; a synchronous ScanAll returns
                // whatever FoundDevices holds at that point.
                if (_asynchronousExecution)
                {
                    OnScanFailed(ex);
                }
            }
        }

        protected void OnDeviceFound(Int32 devicesFound, DeviceConfiguration device)
        {
            if (DeviceFound != null)
            {
                DeviceFound(devicesFound, device);
            }
        }

        /// <param name="devices">Devices found during the scan</param>
        protected void OnScanCompleted(Int32 devicesFound, DeviceConfiguration[] devices, int interfaceIndex, int interfacesCount)
        {
            // IsBusy is cleared before subscribers run, so a handler may start a new scan. This
            // method is also subscribed to each LORRIVEXNetwork's ScanCompleted, so that event
            // clears IsBusy as well.
            IsBusy = false;
            if (ScanCompleted != null)
            {
                ScanCompleted(devicesFound, devices, interfaceIndex, interfacesCount);
            }
        }

        /// <summary>
        /// Invokes an event indicating the scan has failed due to an exception.
        /// </summary>
        /// <param name="ex">The reason why the scan failed.</param>
        protected void OnScanFailed(Exception ex)
        {
            // IsBusy is cleared first for the same reason as in OnScanCompleted. In asynchronous
            // runs handlers execute on the thread-pool thread, so UI code must marshal back to its
            // own thread.
            IsBusy = false;
            if (ScanFailed != null)
            {
                ScanFailed(ex);
            }
        }

        protected void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                LORRIVEX.Logging.ApplicationLogger.LogError(String.Format("Aborted scan due to network error: {0}", e.Error.Message));
                OnScanFailed(e.Error);
            }
            else
            {
                // Cancelled is tested before Result is read because
                // RunWorkerCompletedEventArgs.Result throws when the operation was cancelled or
                // failed; a cancelled run reports -1 devices. Result must hold a boxed Int32 for
                // the cast to succeed.
                OnScanCompleted(e.Cancelled ? -1 : (Int32)e.Result, _foundDevices.ToArray(), 1, 1);
            }
        }
        #endregion
    }
}
