/*
 * Discovers and configures networked devices over UDP. GetDevices runs a broadcast scan on two
 * threads. A receiver thread (GettingsDatagrams) broadcasts "GET;" and queues every reply under
 * _locker. ProcessDatagrams drains that queue, builds one DeviceConfiguration per MAC into
 * FoundDevices, raises events and then signals _event so the blocked caller resumes. The
 * UpdateDevice variants send a "SET;" datagram built from the device's pending parameters and wait
 * for a "#SET;" reply naming the same MAC. RefreshDevice, ProbeIPAddress (ARP through iphlpapi)
 * and GetDeviceInformation read a single device back, and GetDeviceInformation falls back to a
 * whole-network scan when the direct query gets no answer.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using LORRIVEX.Logging;

namespace LORRIVEX.Comms.DeviceScanner
{
    public class LORRIVEXNetwork
    {
        /// <summary>
        /// Shared by every method for timeouts, the local IP address and broadcast endpoints.
        /// ScanEntireNetworkForSpecificDevice overwrites SubnetMask on the settings object it is
        /// given.
        /// </summary>
        GeneralSettings _settings;

        /// <summary>
        /// Win32 ARP request: it returns 0 on success and fills pMacAddr with up to PhyAddrLen
        /// bytes. Both addresses are passed as int, taken from IPAddress.Address.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(int DestIP, int SrcIP, byte[] pMacAddr, ref uint PhyAddrLen);

        /// <summary>
        /// Raised once per newly seen MAC during a scan, but only when the instance was built with
        /// asynchronous execution on.
        /// </summary>
        public event DeviceDiscovered DeviceFound;
        /// <summary>
        /// Raised by ProcessDatagrams after the queue is drained, carrying the interface index and
        /// count given to the constructor.
        /// </summary>
        public event ScanDone ScanCompleted;
        /// <summary>
        /// Raised only when both asynchronous execution and single run are on and ProcessDatagrams
        /// throws.
        /// </summary>
        public event ScanException ScanFailed;
        /// <summary>
        /// Progress callback with a percentage and a message, used by GetDeviceInformation and
        /// ScanEntireNetworkForSpecificDevice.
        /// </summary>
        public event ScanDeviceProcess ScanDeviceProcessed;

        /// <summary>
        /// Every receive allocates a fresh buffer of this many bytes, and longer datagrams do not
        /// fit into it.
        /// </summary>
        private const int RECEIVE_BUFFER_SIZE = 1024;

        /// <summary>
        /// Read by both scan threads. The receiver clears it on a receive timeout or when no
        /// broadcast endpoint exists, and the catch in GetDevices clears it on error.
        /// ProcessDatagrams then stops once the queue is also empty.
        /// </summary>
        private bool _keepOnScanning = true;
        //Synchronous of Asynchronous execution
        private bool _asynchronousExecution;
        /// <summary>
        /// Used only together with _asynchronousExecution to decide whether ScanFailed is raised.
        /// It is false when the three-argument constructor is used.
        /// </summary>
        private bool _singleRun;

        /// <summary>
        /// Filled by the receiver thread and drained by the processor thread. Enqueue and Dequeue
        /// run under _locker.
        /// </summary>
        private Queue<DatagramelementQueue> _datagrams = new Queue<DatagramelementQueue>();
        /// <summary>
        /// Auto-reset, so each Set releases exactly one WaitOne in GetDevices and then resets for
        /// the next scan.
        /// </summary>
        private AutoResetEvent _event = new AutoResetEvent(initialState:false);
        private object _locker = new object();

        /// <summary>
        /// Cleared at the start of each GetDevices call and appended to by the processor thread.
        /// </summary>
        private List<DeviceConfiguration> _foundDevices = new List<DeviceConfiguration>();
        /// <summary>
        /// Set only by the single-argument RefreshDevice when a matching reply arrives.
        /// GetDeviceInformation reads it on a helper instance to tell whether that refresh
        /// succeeded.
        /// </summary>
        private DeviceConfiguration _device;
        // Cascade the device scan depending on the number of interfaces you have
        private int _interfaceIndex;
        /// <summary>
        /// Neither this nor _interfaceIndex is used for scanning here. Both are only passed on
        /// through ScanCompleted.
        /// </summary>
        private int _interfacesCount;

        /// <summary>
        /// Returns the live list rather than a copy, so callers see later scans clear and refill
        /// it.
        /// </summary>
        public List<DeviceConfiguration> FoundDevices { get { return _foundDevices; } }

        /// <summary>
        /// Leaves _asynchronousExecution and _singleRun false, so scans through this constructor
        /// raise neither DeviceFound nor ScanFailed.
        /// </summary>
        public LORRIVEXNetwork(GeneralSettings settings, int interfaceIndex, int interfacesCount)
        {
            _settings = settings;
            _interfaceIndex = interfaceIndex;
            _interfacesCount = interfacesCount;
        }

        public LORRIVEXNetwork(GeneralSettings settings, bool asynchronousSynchronization, bool singleRun,
         int interfaceIndex, int interfacesCount): this(settings, interfaceIndex, interfacesCount)
        {
            _asynchronousExecution = asynchronousSynchronization;
            _singleRun = singleRun;
        }

        /// <summary>
        /// Runs one broadcast scan and blocks the caller until ProcessDatagrams signals _event,
        /// which it does in its finally block, so a failed scan still returns. Both worker threads
        /// are aborted afterwards. A failed broadcast or receive ends the scan and is thrown here,
        /// on the caller's thread. FoundDevices holds the results only after this returns.
        /// </summary>
        public void GetDevices()
        {
            // This must be reset before the threads start, because a previous scan's timeout
            // leaves it false and the processor loop would otherwise exit at once.
            _keepOnScanning = true;

            _foundDevices.Clear();

            Exception receiveError = null;
            // The processor thread does not catch its own exceptions here. ProcessDatagrams
            // handles them and always signals _event.
            Thread processorThread = new Thread(new ThreadStart(ProcessDatagrams));
            Thread receiverThread = new Thread(() =>
            {
                try
                {
                    GettingsDatagrams();
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    // The error is captured and rethrown on the caller's thread after WaitOne.
                    // Clearing the flag lets ProcessDatagrams finish draining the queue and signal
                    // _event.
                    receiveError = ex;
                    _keepOnScanning = false;
                }
            });
            // Background threads do not keep the process alive if the caller exits while a scan is
            // blocked.
            processorThread.IsBackground = true;
            receiverThread.IsBackground = true;
            // The receiver starts first so its broadcast socket exists before any processing
            // begins. ProcessDatagrams still waits on _keepOnScanning, which was set to true
            // above.
            receiverThread.Start();
            processorThread.Start();

            // Blocks until the finally block in ProcessDatagrams calls Set. That happens after a
            // receive timeout, after a missing broadcast endpoint, or after a processing
            // exception.
            _event.WaitOne();
            processorThread.Abort();
            receiverThread.Abort();
            processorThread = null;

            if (receiveError != null)
            {
                throw receiveError;
            }

            return;
        }

        /// <summary>
        /// This method updates an existing device (explicitly updating the IP address to the one at the device is present!).
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        /// 
        public bool UpdateDeviceByIP(DeviceConfiguration device, int retries)
        {
            // This method sends "SET;" by unicast to the device's EffectiveIPAddress. It acts only
            // when the update parameters carry no "IP" value, otherwise it returns false. A null
            // device returns true, and null parameters or any exception return false. Because
            // EnsureDHCPSettings may copy the device's IP into the parameters when DHCPON is "0",
            // that case can also take the false branch.
            bool success = false;
            LORRIVEXDeviceParameters parameters = null;
            UdpClient socket = null;
            IPEndPoint ipEndPoint = null;
            string reply = string.Empty;
            Byte[] datagram = null;
            bool keepData = false;
            Byte[] datagramFromDevice = null;
            IPEndPoint responseEndPoint = null;
            EndPoint responsePoint = null;
            int receivedBytes = 0;
            LORRIVEXDeviceErrors results = null;
            IPEndPoint ipEndPointDevice = null;
            try
            {
                if (device != null)
                {
                    parameters = device.GetUpdateParameters();
                    if (parameters != null)
                    {
                        EnsureDHCPSettings(parameters, device);

                        if (parameters["IP"] == null)
                        {
                            // Each pass opens a new socket and resends the SET. Every
                            // SocketException, a timeout included, uses up one retry. With retries
                            // = 2 and no reply, the SET goes out twice, and after the second
                            // timeout retries is 0 and success stays false.
                            while (retries > 0)
                            {
                                // Connecting the UDP client makes Receive return only datagrams
                                // from the device's endpoint. ReceiveTimeout turns silence into a
                                // SocketException.
                                using (socket = new UdpClient())
                                {
                                    ipEndPoint = GATUDPProtocol.GetIPEndPoint(IPAddress.Parse(device.EffectiveIPAddress));
                                    socket.Client.ReceiveTimeout = _settings.NetworkScanTimeout;
                                    socket.Connect(ipEndPoint);
                                    reply = parameters.BuildUnicastDatagram("SET;");
                                    datagram = Encoding.ASCII.GetBytes(reply);
                                    socket.Send(datagram, datagram.Length);
                                    keepData = true;
                                    // Reads until a "#SET;" reply names this device's MAC or the
                                    // receive fails. A reply that is not a "#SET;" datagram is
                                    // ignored and the loop reads again.
                                    while (keepData)
                                    {
                                        datagramFromDevice = new byte[RECEIVE_BUFFER_SIZE];
                                        try
                                        {
                                            responseEndPoint = new IPEndPoint(IPAddress.Any, 0);
                                            responsePoint = responseEndPoint;
                                            datagramFromDevice = socket.Receive(ref responseEndPoint);
                                            receivedBytes = datagramFromDevice.Length;
                                            if (GATUDPProtocol.CheckDatagramPreamble("#SET;", datagramFromDevice,
                                             receivedBytes))
                                            {
                                                results = LORRIVEXDeviceErrors.ParseDatagram(
                                                    GATUDPProtocol.GetDatagramBody(datagramFromDevice, receivedBytes),
                                                     DateTime.Now, responsePoint as IPEndPoint);
                                                // The reply is accepted only when it identifies the
                                                // MAC in the update parameters. A reply from another
                                                // device waits 50 ms and keeps reading.
                                                if ((results.Identified(parameters["MAC"])))
                                                {
                                                    device.ConsolidateNetworkDevice(results);
                                                    // Zeroing retries ends the outer loop after this
                                                    // socket is closed. Success depends on the device
                                                    // recording no errors after consolidating the reply.
                                                    retries = 0;
                                                    keepData = false;
                                                    success = device.LastErrors == null;
                                                    ipEndPointDevice = new IPEndPoint(IPAddress.Parse(device.EffectiveIPAddress),
                                                     responseEndPoint.Port);
                                                    device.LastKnownAddress = ipEndPointDevice;
                                                }
                                                else
                                                {
                                                    Thread.Sleep(50);
                                                }
                                            }
                                        }
                                        catch (SocketException)
                                        {
                                            retries--;
                                            keepData = false;
                                        }
                                    }
                                    socket.Close();
                                }
                            }
                        }
                        else
                        {
                            success = false;
                        }
                    }
                }
                else
                {
                    success = true;
                }
            }
            catch (Exception)
            {
            }
            return success;
        }

        public bool UpdateDevice(DeviceConfiguration device, System.Net.NetworkInformation.UnicastIPAddressInformation[] networkInterfaces,
         int retries)
        {
            // This method broadcasts "SET;" on each given interface in turn and stops after the
            // first interface where the device answers with its MAC. A null device, null
            // interfaces or an empty array return false. Null update parameters return true, and
            // any exception leaves success as it stood.
            bool success = false;
            LORRIVEXDeviceParameters parameters = null;
            Socket socket = null;
            string reply = "";
            bool keepData = false;
            Byte[] datagramFromDevice = null;
            IPEndPoint responseEndPoint = null;
            EndPoint responsePoint = null;
            int receivedBytes = 0;
            LORRIVEXDeviceErrors results = null;
            IPEndPoint ipEndPointDevice = null;
            bool keepAsOldPrimaryIP = false;
            bool intendedChange = false;
            int startRetries = retries;
            try
            {
                if (device != null && networkInterfaces != null && networkInterfaces.Length != 0)
                {
                    parameters = device.GetUpdateParameters();
                    if (parameters != null)
                    {
                        EnsureDHCPSettings(parameters, device);
                        // An IP already in the parameters, set by the caller or copied by
                        // EnsureDHCPSettings, makes the stored LastKnownAddress use
                        // device.IPAddress instead of EffectiveIPAddress.
                        if (parameters["IP"] != null)
                        {
                            keepAsOldPrimaryIP = true;
                        }
                        foreach (var networkInterface in networkInterfaces)
                        {
                            if (intendedChange)
                            {
                                break;
                            }
                            // Retries start over for every interface. With startRetries = 3 and
                            // two interfaces that only time out, six SETs are sent in total.
                            retries = startRetries;
                            using (socket = GATUDPProtocol.CreateBroadcastSocket(_settings, networkInterface.Address))
                            {
                                reply = parameters.BuildUnicastDatagram("SET;");
                                while (retries > 0)
                                {
                                    // The broadcast target comes from this interface's address and
                                    // IPv4 mask, so each interface reaches its own subnet.
                                    socket.SendTo(Encoding.ASCII.GetBytes(reply), GATUDPProtocol.GetBroadcastIPEndPoint(networkInterface.Address,
                                     networkInterface.IPv4Mask));
                                    keepData = true;
                                    while (keepData)
                                    {
                                        datagramFromDevice = new byte[RECEIVE_BUFFER_SIZE];
                                        try
                                        {
                                            responseEndPoint = new IPEndPoint(IPAddress.Any, 0);
                                            responsePoint = responseEndPoint;
                                            receivedBytes = socket.Receive(datagramFromDevice);
                                            if (GATUDPProtocol.CheckDatagramPreamble("#SET;", datagramFromDevice,
                                             receivedBytes))
                                            {
                                                results = LORRIVEXDeviceErrors.ParseDatagram(
                                                    GATUDPProtocol.GetDatagramBody(datagramFromDevice, receivedBytes),
                                                     DateTime.Now, responsePoint as IPEndPoint);
                                                // The reply is matched by MAC because broadcasts can
                                                // be answered by any device on the subnet. A
                                                // mismatch sleeps 50 ms and keeps reading.
                                                if ((results.Identified(parameters["MAC"])))
                                                {
                                                    device.ConsolidateNetworkDevice(results);
                                                    retries = 0;
                                                    keepData = false;
                                                    // Stops the foreach before the next interface, so
                                                    // the device is not set a second time through
                                                    // another subnet.
                                                    intendedChange = true;
                                                    success = device.LastErrors == null;
                                                    if (keepAsOldPrimaryIP)
                                                    {
                                                        ipEndPointDevice = new IPEndPoint(IPAddress.Parse(device.IPAddress),
                                                         responseEndPoint.Port);
                                                    }
                                                    else
                                                    {
                                                        ipEndPointDevice = new IPEndPoint(IPAddress.Parse(device.EffectiveIPAddress),
                                                         responseEndPoint.Port);
                                                    }
                                                    device.LastKnownAddress = ipEndPointDevice;
                                                }
                                                else
                                                {
                                                    Thread.Sleep(50);
                                                }
                                            }
                                        }
                                        catch (SocketException ex)
                                        {
                                            SocketError err = ex.SocketErrorCode;
                                            switch (err)
                                            {
                                                // Only a timeout uses up one retry. Any other socket
                                                // error sets retries to -1, which abandons this
                                                // interface at once and moves on to the next.
                                                case SocketError.TimedOut:
                                                    retries--;
                                                    keepData = false;
                                                    break;
                                                default:
                                                    retries = -1;
                                                    keepData = false;
                                                    break;
                                            }
                                        }
                                    }
                                }
                                socket.Close();
                            }
                        }
                    }
                    else
                    {
                        success = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return success;
        }

        public bool UpdateDevice(DeviceConfiguration device, int retries)
        {
            // This is the single-socket form of the interface-based UpdateDevice. It broadcasts
            // "SET;" to the endpoint derived from the settings alone, and reads replies with
            // ReceiveFrom so the sender is captured in responsePoint. Return values match the
            // other overload: a null device gives false, null parameters give true, and any
            // exception leaves success as it stood.
            bool success = false;
            LORRIVEXDeviceParameters parameters = null;
            Socket socket = null;
            string reply = "";
            bool keepData = false;
            Byte[] datagramFromDevice = null;
            IPEndPoint responseEndPoint = null;
            EndPoint responsePoint = null;
            int receivedBytes = 0;
            LORRIVEXDeviceErrors results = null;
            IPEndPoint ipEndPointDevice = null;
            bool keepAsOldPrimaryIP = false;
            try
            {
                if (device != null)
                {
                    parameters = device.GetUpdateParameters();
                    if (parameters != null)
                    {
                        EnsureDHCPSettings(parameters, device);
                        if (parameters["IP"] != null)
                        {
                            keepAsOldPrimaryIP = true;
                        }
                        using (socket = GATUDPProtocol.CreateBroadcastSocket(_settings))
                        {
                            reply = parameters.BuildUnicastDatagram("SET;");
                            // Each pass resends the same SET. Only TimedOut uses up a retry, and
                            // any other socket error ends the loop by setting retries to -1.
                            while (retries > 0)
                            {
                                socket.SendTo(Encoding.ASCII.GetBytes(reply), GATUDPProtocol.GetBroadcastIPEndPoint(_settings));
                                keepData = true;
                                while (keepData)
                                {
                                    datagramFromDevice = new byte[RECEIVE_BUFFER_SIZE];
                                    try
                                    {
                                        responseEndPoint = new IPEndPoint(IPAddress.Any, 0);
                                        responsePoint = responseEndPoint;
                                        // ReceiveFrom fills responsePoint with the sender's
                                        // address, and that endpoint is passed to ParseDatagram
                                        // below.
                                        receivedBytes = socket.ReceiveFrom(datagramFromDevice, 0, datagramFromDevice.Length,
                                         SocketFlags.None, ref responsePoint);
                                        if (GATUDPProtocol.CheckDatagramPreamble("#SET;", datagramFromDevice,
                                         receivedBytes))
                                        {
                                            results = LORRIVEXDeviceErrors.ParseDatagram(
                                                GATUDPProtocol.GetDatagramBody(datagramFromDevice, receivedBytes),
                                                 DateTime.Now, responsePoint as IPEndPoint);
                                            if ((results.Identified(parameters["MAC"])))
                                            {
                                                device.ConsolidateNetworkDevice(results);
                                                retries = 0;
                                                keepData = false;
                                                success = device.LastErrors == null;
                                                // The port comes from responseEndPoint, which still
                                                // holds port 0 here, while the address depends on
                                                // whether an IP was part of the update.
                                                if (keepAsOldPrimaryIP)
                                                {
                                                    ipEndPointDevice = new IPEndPoint(IPAddress.Parse(device.IPAddress),
                                                     responseEndPoint.Port);
                                                }
                                                else
                                                {
                                                    ipEndPointDevice = new IPEndPoint(IPAddress.Parse(device.EffectiveIPAddress),
                                                     responseEndPoint.Port);
                                                }
                                                device.LastKnownAddress = ipEndPointDevice;
                                            }
                                            else
                                            {
                                                Thread.Sleep(50);
                                            }
                                        }
                                    }
                                    catch (SocketException ex)
                                    {
                                        SocketError err = ex.SocketErrorCode;
                                        switch (err)
                                        {
                                            case SocketError.TimedOut:
                                                retries--;
                                                keepData = false;
                                                break;
                                            default:
                                                retries = -1;
                                                keepData = false;
                                                break;
                                        }
                                    }
                                }
                            }
                            socket.Close();
                        }
                    }
                    else
                    {
                        success = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return success;
        }

        /// <summary>
        /// The device is refreshes using the 'GET MAC:abcdef' datagram.
        /// The device is overwritten from the network provided the MAC addresses match up.
        /// </summary>
        /// <param name="device"></param>
        public void RefreshDevice(DeviceConfiguration device, UnicastIPAddressInformation[] networkInterfaces)
        {
            // This method tries each interface in order and stops after the first one that gets a
            // matching reply. No exception leaves this loop: any receive failure, a timeout
            // included, ends the current interface and moves on. This overload never sets _device.
            Socket socket = null;
            Byte[] receivingDatagram = null;
            int receivedBytes = 0;
            byte[] datagram = null;
            LORRIVEXDeviceParameters networkParameters = null;
            DeviceConfiguration deviceConfiguration = null;
            bool keepData = true;
            bool responseReceived = false;

            foreach (var networkInterface in networkInterfaces)
            {
                if (responseReceived)
                {
                    break;
                }
                keepData = true;

                using (socket = GATUDPProtocol.CreateBroadcastSocket(_settings, networkInterface.Address))
                {
                    // The MAC is sent without separators, so "00:1A:2B:3C:4D:5E" becomes
                    // "GET;MAC:001A2B3C4D5E".
                    datagram = Encoding.ASCII.GetBytes("GET;MAC:" + device.MACAddress.Replace(":", ""));
                    // The datagram is sent unicast to the device's last known address, even though
                    // the socket is created as a broadcast socket for the interface.
                    socket.SendTo(datagram, GATUDPProtocol.GetIPEndPoint(device.LastKnownAddress.Address));

                    while (keepData)
                    {
                        try
                        {
                            receivingDatagram = new byte[RECEIVE_BUFFER_SIZE];
                            receivedBytes = socket.Receive(receivingDatagram);
                            if (GATUDPProtocol.CheckDatagramPreamble("#GET;", receivingDatagram, receivedBytes))
                            {
                                networkParameters = LORRIVEXDeviceParameters.ParseDatagram(GATUDPProtocol.GetDatagramBody(receivingDatagram,
                                 receivedBytes), DateTime.Now);
                                // The parsed MAC is compared with device.MACAddress, colons
                                // included. A "#GET;" reply with another MAC is ignored and
                                // reading continues.
                                if (networkParameters["MAC"].Equals(device.MACAddress))
                                {
                                    deviceConfiguration = DeviceConfiguration.FromNetwork(networkParameters);
                                    // Keeps the address the request was sent to, so
                                    // OverwriteFromNetwork does not lose the route to the device.
                                    deviceConfiguration.LastKnownAddress = device.LastKnownAddress;
                                    device.OverwriteFromNetwork(deviceConfiguration);
                                    keepData = false;
                                    responseReceived = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            keepData = false;
                        }
                    }
                    socket.Close();
                }
            }
        }

        public DeviceConfiguration GetDeviceInformation(IPAddress address)
        {
            // A separate instance runs the refresh, so its _device shows whether that refresh
            // matched. Progress events are still raised on this instance.
            LORRIVEXNetwork network = new LORRIVEXNetwork(_settings, 1, 1);
            DeviceConfiguration localDevice = new DeviceConfiguration();
            localDevice.IPAddress = address.ToString();
            // Port 8000 is used only for the stored endpoint. RefreshDevice sends to
            // GetIPEndPoint(address), which chooses its own port.
            localDevice.LastKnownAddress = new IPEndPoint(address, 8000);
            OnScanDeviceProcessed(0, "Probing local subnet!");
            // The ARP probe uses the configured local IP as source, so it only answers for
            // addresses on that local subnet. An empty string means no usable reply.
            localDevice.MACAddress = ProbeIPAddress(localDevice.IPAddress, _settings);
            if (!String.IsNullOrEmpty(localDevice.MACAddress))
            {
                OnScanDeviceProcessed(100, "Finished!");
                network.RefreshDevice(localDevice);

                // A null _device on the helper means the unicast GET got no reply from the
                // matching MAC before timing out, so the code falls back to a full scan.
                if (network._device == null)
                {
                    OnScanDeviceProcessed(100, "Unable to connect to the device!");
                    OnScanDeviceProcessed(0, "Searching on different subnet!");
                    localDevice = ScanEntireNetworkForSpecificDevice(address.ToString(), _settings);
                    // A device found by the scan but without a MAC is treated as not found.
                    if (localDevice != null && String.IsNullOrEmpty(localDevice.MACAddress))
                        localDevice = null;
                }
                
            }
            else
            {
                OnScanDeviceProcessed(100, "Device does not exist on local subnet!");
                OnScanDeviceProcessed(0, "Searching on different subnet!");
                localDevice = ScanEntireNetworkForSpecificDevice(address.ToString(), _settings);
                if (localDevice != null && String.IsNullOrEmpty(localDevice.MACAddress))
                    localDevice = null;
            }
            // This is null when the fallback scan finds nothing. When the ARP probe and refresh
            // succeed, it is the local object with its fields overwritten from the network.
            return localDevice;
        }

        /// <summary>
        /// The device is refreshed using the 'GET;' datagram sent as unicast to its last known address.
        /// </summary>
        /// <param name="device"></param>
        public void RefreshDevice(DeviceConfiguration device)
        {
            // This method sends a unicast "GET;" to the device's last known address and reads
            // until a reply carries the same MAC or the socket times out. A matching reply is
            // copied into both the device and _device. Replies from other devices are logged and
            // skipped.
            Socket socket = null;
            Byte[] receivingDatagram = null;
            SocketError err;
            int receivedBytes = 0;
            byte[] datagram = null;
            string datagramBody = string.Empty;
            LORRIVEXDeviceParameters networkParameters = null;
            DeviceConfiguration deviceConfiguration = null;
            bool keepData = true;
            using (socket = GATUDPProtocol.CreateUdpSocket(_settings))
            {
                datagram = Encoding.ASCII.GetBytes("GET;");
                ApplicationLogger.LogDebug(string.Format("Sending {0} as Unicast to {1}...",
                    Encoding.ASCII.GetString(datagram), GATUDPProtocol.GetIPEndPoint(device.LastKnownAddress.Address)));
                socket.SendTo(datagram, GATUDPProtocol.GetIPEndPoint(device.LastKnownAddress.Address));

                while (keepData)
                {
                    receivingDatagram = new byte[RECEIVE_BUFFER_SIZE];
                    // The overload with an out SocketError reports failures through err instead of
                    // throwing, which is why the result is handled in a switch rather than a
                    // catch.
                    receivedBytes = socket.Receive(receivingDatagram, 0, receivingDatagram.Length, SocketFlags.None, out err);
                    switch (err)
                    {
                        case SocketError.Success:
                            if (GATUDPProtocol.CheckDatagramPreamble("#GET;", receivingDatagram, receivedBytes))
                            {
                                datagramBody = GATUDPProtocol.GetDatagramBody(receivingDatagram, receivedBytes);
                                ApplicationLogger.LogDebug(string.Format("Received: '#GET;{0}'", datagramBody));
                                networkParameters = LORRIVEXDeviceParameters.ParseDatagram(datagramBody, DateTime.Now);
                                if (networkParameters["MAC"].Equals(device.MACAddress))
                                {
                                    deviceConfiguration = DeviceConfiguration.FromNetwork(networkParameters);
                                    deviceConfiguration.LastKnownAddress = device.LastKnownAddress;
                                    // Recording the match in _device is what GetDeviceInformation
                                    // checks on its helper instance.
                                    _device = deviceConfiguration;
                                    device.OverwriteFromNetwork(deviceConfiguration);
                                    keepData = false;
                                }
                                else
                                {
                                    ApplicationLogger.LogError("Response received from wrong device: "
                                     + networkParameters["MAC"] + " / " + device.MACAddress);
                                }
                            }
                            break;
                        // A timeout is the only socket outcome that ends the loop, and then the
                        // device is left unchanged.
                        case SocketError.TimedOut:
                            ApplicationLogger.LogError("Request timed out");
                            keepData = false;
                            break;
                        // Other socket errors are logged and keepData stays true, so the loop
                        // receives again.
                        default:
                            ApplicationLogger.LogError(string.Format("SocketError: '{0}'", err));
                            break;
                    }
                }
                socket.Close();
            }
        }

        public static string ProbeIPAddress(string address, GeneralSettings settings)
        {
            // This method returns the MAC as colon-separated hex, for example bytes 00 1A 2B 3C 4D
            // 5E give "00:1A:2B:3C:4D:5E". A failed ARP request returns an empty string, and so
            // does a reply whose six bytes are all zero.
            string result = string.Empty;
            uint macAddrLen = 0;
            byte[] macBytes = null;
            // Six bytes is an Ethernet MAC. SendARP receives the buffer length by reference.
            macAddrLen = 6;
            macBytes = new byte[macAddrLen];
            // Both IPv4 addresses go from IPAddress.Address to int, the form SendARP takes. The
            // settings IP is the source address for the request.
            if (SendARP((int)System.Net.IPAddress.Parse(address).Address, (int)settings.IPAddress.Address, macBytes, ref macAddrLen) == 0)
            {
                if (BitConverter.ToString(macBytes).Replace("-", "").CompareTo("000000000000") != 0)
                {
                    result = BitConverter.ToString(macBytes).Replace("-", ":");
                }
            }
            return result;
        }

        /// <summary>
        /// Runs a full scan through LORRIVEXNetworkScanner and returns the last device whose
        /// configured or effective IP equals address, or null. Errors are logged and give null.
        /// </summary>
        public DeviceConfiguration ScanEntireNetworkForSpecificDevice (string address, GeneralSettings settings)
        {
            // The scan goes through a separate LORRIVEXNetworkScanner, not through this instance's
            // GetDevices.
            List<DeviceConfiguration> networkDevices = null;
            DeviceConfiguration localDevice = null;
            int progress = 0;
            try
            {
                LORRIVEXNetworkScanner localScanner = new LORRIVEXNetworkScanner();
                // This changes the caller's settings object, so the changed SubnetMask stays in
                // place after this method returns.
                settings.SubnetMask = "0.0.0.0";
                localScanner.ScanAll(settings);
                networkDevices = localScanner.FoundDevices;
                OnScanDeviceProcessed(100, "Found: " + networkDevices.Count + " devices!");
                if (networkDevices != null && networkDevices.Count > 0)
                {
                    int i = 1;
                    foreach (var device in networkDevices)
                    {
                        // Progress is the 1-based position over the count, rounded. With 3 devices
                        // the reports are 33, 67 and 100.
                        progress = Convert.ToInt32((i / (double)networkDevices.Count) * 100);
                        OnScanDeviceProcessed(progress, string.Format("Processing found network devices {0} of {1}", i, networkDevices.Count));
                        // The loop does not stop at a match, so when several devices share the
                        // address the last one in the list is returned.
                        if (device.IPAddress == address || device.EffectiveIPAddress == address)
                        {
                            OnScanDeviceProcessed(100, "Device with folowwing MAC Address:" + device.MACAddress.ToString() + " found!");
                            localDevice = device;
                            
                        }
                        i++;
                    }
                }

            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("Couldn scan newtork ", ex);
            }

            return localDevice;
        }

        public static string ProbeIPAddress(string address, System.Net.IPAddress[] networkInterfaces)
        {
            // This method tries the same ARP request from each local address in turn and returns
            // the first MAC that is not all zeros. An empty string means no interface got an
            // answer.
            string result = string.Empty;
            uint macAddrLen = 0;
            byte[] macBytes = null;
            macAddrLen = 6;
            macBytes = new byte[macAddrLen];
            // The same buffer is reused for every attempt. A match breaks out right away, so later
            // interfaces are not probed.
            foreach (var networkInterface in networkInterfaces)
            {
                if (SendARP((int)System.Net.IPAddress.Parse(address).Address, (int)networkInterface.Address, macBytes, ref macAddrLen) == 0)
                {
                    if (BitConverter.ToString(macBytes).Replace("-", "").CompareTo("000000000000") != 0)
                    {
                        result = BitConverter.ToString(macBytes).Replace("-", ":");
                        break;
                    }
                }
            }
            return result;
        }



        /// <summary>
        /// This method runs on the receiver thread. It broadcasts one "GET;", then queues every
        /// datagram it receives until a receive times out. The timeout comes from the socket that
        /// CreateBroadcastSocket returns. Exceptions other than SocketException leave this method
        /// and are caught in the thread lambda in GetDevices.
        /// </summary>
        private void GettingsDatagrams()
        {
            Socket socket = null;
            Byte[] datagramFromDevice = null;
            SocketError err = SocketError.Success;
            EndPoint inboundEndPoint = null;

            IPPacketInformation packetInformation = new IPPacketInformation();
            SocketFlags socketFlags = SocketFlags.None;

            DatagramelementQueue datagramelem = new DatagramelementQueue();
            using (socket = GATUDPProtocol.CreateBroadcastSocket(_settings))
            {
                // 65535 - 28 = 65507, the largest UDP payload over IPv4 after the 20-byte IP
                // header and the 8-byte UDP header.
                socket.ReceiveBufferSize = ushort.MaxValue - 28;  //max size of a UDP receive buffer...

                inboundEndPoint = GATUDPProtocol.GetBroadcastIPEndPoint(_settings);
                if (inboundEndPoint != null)
                {
                    socket.SendTo(Encoding.ASCII.GetBytes("GET;"), inboundEndPoint);
                }
                else
                {
                    // Without a broadcast endpoint nothing is sent and the receive loop is
                    // skipped. ProcessDatagrams then ends on an empty queue and signals the
                    // caller.
                    _keepOnScanning = false;
                }
                while (_keepOnScanning)
                {
                    datagramelem = new DatagramelementQueue();
                    try
                    {
                        datagramFromDevice = new byte[RECEIVE_BUFFER_SIZE];
                        socketFlags = SocketFlags.None;
                        inboundEndPoint = new IPEndPoint(IPAddress.Any, 0);

                        // ReceiveMessageFrom fills inboundEndPoint with the sender, which
                        // ProcessDatagrams later stores as the device's last known address.
                        socket.ReceiveMessageFrom(datagramFromDevice, 0, datagramFromDevice.Length, ref socketFlags, ref inboundEndPoint, out packetInformation);
                    }
                    catch (SocketException ex)
                    {
                        // The error code stays in err until the switch below resets it, so the
                        // next successful receive is handled as Success again.
                        err = ex.SocketErrorCode;
                    }

                    switch (err)
                    {
                        case SocketError.Success:
                            datagramelem.Datagram = new byte[RECEIVE_BUFFER_SIZE];
                            // The whole 1024-byte buffer is copied, not just the bytes received.
                            // ProcessDatagrams therefore sees Datagram.Length as the full buffer
                            // size.
                            Array.Copy(datagramFromDevice, datagramelem.Datagram, datagramFromDevice.Length);
                            datagramelem.EndPoint = inboundEndPoint;
                            lock (_locker)
                            {
                                _datagrams.Enqueue(datagramelem);
                            }
                            break;
                        // A timeout is read as the end of the replies. Clearing the flag lets
                        // ProcessDatagrams finish the queue and stop.
                        case SocketError.TimedOut:
                            err = SocketError.Success;
                            _keepOnScanning = false;
                            break;
                        // This error and every other one except a timeout are reset and ignored,
                        // so the receive loop keeps running.
                        case SocketError.OperationNotSupported:
                            err = SocketError.Success;
                            break;
                        default:
                            err = SocketError.Success;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Every one of these helpers checks the delegate for null, so raising an event with no
        /// subscribers does nothing.
        /// </summary>
        private void OnDeviceFound(int devicesFound, DeviceConfiguration device)
        {
            if (DeviceFound != null)
            {
                DeviceFound(devicesFound, device);
            }
        }

        /// <summary>
        /// The interface index and count from the constructor let a caller that runs one scan per
        /// interface tell which scan finished.
        /// </summary>
        private void OnScanCompleted(int devicesFound, DeviceConfiguration[] devices)
        {
            if (ScanCompleted != null)
            {
                ScanCompleted(devicesFound, devices, _interfaceIndex, _interfacesCount);
            }
        }

        private void OnScanFailed (Exception ex)
        {
            if (ScanFailed != null)
                ScanFailed(ex);
        }

        private void OnScanDeviceProcessed (int percentage, string message)
        {
            if (ScanDeviceProcessed != null)
                ScanDeviceProcessed(percentage, message);
        }

        #region Delegate Declarations
        public delegate void DeviceDiscovered(int deviceFoundCount, DeviceConfiguration device);
        public delegate void ScanDone(int deviceFoundCount, DeviceConfiguration[] devices, int interfaceIndex, int interfacesCount);
        public delegate void ScanException(Exception ex);
        public delegate void ScanDeviceProcess(int percentage, string message);
        #endregion

        #region Private Methods

        /// <summary>
        /// This method applies only when DHCPON is "0". It then fills each of IP, SNM and GTW that
        /// the caller left null with the device's current value. The parameters are changed in
        /// place, which affects the IP checks the update methods make right after calling this.
        /// </summary>
        private static void EnsureDHCPSettings(LORRIVEXDeviceParameters parameters, DeviceConfiguration device)
        {
            if ("0".Equals(parameters["DHCPON"]))
            {
                // in order to set a static IP address w/DHCP off, the IP address, subnet mask and gateway must be set,
                // so assign previous settings if not already assigned.
                if (parameters["IP"] == null)
                {
                    parameters["IP"] = device.GetParameter("IP");
                }

                if (parameters["SNM"] == null)
                {
                    parameters["SNM"] = device.GetParameter("SNM");
                }

                if (parameters["GTW"] == null)
                {
                    parameters["GTW"] = device.GetParameter("GTW");
                }
            }
        }

        /// <summary>
        /// This method runs on the processor thread. It loops while the receiver is still scanning
        /// or queued datagrams remain, so replies queued just before a timeout are still handled.
        /// It keeps only "#GET;" datagrams and the first one seen for each MAC. It then raises
        /// ScanCompleted with the distinct devices and, in every case, sets _event to release
        /// GetDevices.
        /// </summary>
        private void ProcessDatagrams()
        {
            LORRIVEXDeviceParameters networkParameters = null;
            DatagramelementQueue datagramElem;
            IPEndPoint deviceEndpoint = null;
            List<string> macLists = new List<string>();
            DeviceConfiguration deviceConfiguration;
            List<DeviceConfiguration> deviceConfigurations = new List<DeviceConfiguration>();

            try
            {

                while (_keepOnScanning || _datagrams.Count > 0)
                {
                    datagramElem = null;
                    // The count is read outside the lock, but only this thread dequeues, so a
                    // nonzero count still holds when Dequeue runs.
                    if (_datagrams.Count > 0)
                    {
                        lock (_locker)
                        {
                            datagramElem = _datagrams.Dequeue();
                        }

                        if (datagramElem.Datagram != null && GATUDPProtocol.CheckDatagramPreamble("#GET;",
                         datagramElem.Datagram, datagramElem.Datagram.Length))
                        {
                            networkParameters = LORRIVEXDeviceParameters.ParseDatagram(
                                GATUDPProtocol.GetDatagramBody(datagramElem.Datagram, datagramElem.Datagram.Length),
                                    _settings.LastScanTime);
                            deviceEndpoint = datagramElem.EndPoint as IPEndPoint;
                            // The sender's IP becomes a read-only parameter, so the discovered
                            // address is carried into the DeviceConfiguration.
                            networkParameters["_LastKnownAddress"] = deviceEndpoint.Address.ToString();
                            networkParameters.SetReadOnly("_LastKnownAddress", true);
                            deviceConfiguration = DeviceConfiguration.FromNetwork(networkParameters);
                            // Deduplication is by MAC: a device answering twice, or on two
                            // addresses, keeps its first reply and address.
                            if (!macLists.Contains(networkParameters["MAC"]))
                            {
                                macLists.Add(networkParameters["MAC"]);
                                deviceConfigurations.Add(deviceConfiguration);
                                // _foundDevices is filled here on the processor thread. GetDevices
                                // returns it only after _event is set.
                                _foundDevices.Add(deviceConfiguration);
                                //Optional feature: return "pre-empty" results, e.g. the device gets found before the end of the scan process
                                if (_asynchronousExecution)
                                {
                                    // The count passed is the number of distinct MACs so far, for
                                    // example 1 for the first device and 2 for the next new one.
                                    OnDeviceFound(macLists.Count, deviceConfiguration);
                                }
                            }
                        }
                    }
                }

                //Finally, return the complete list of devices...
                OnScanCompleted(macLists.Count, deviceConfigurations.ToArray());
            }
            catch (Exception ex)
            {
                // Without both flags the exception is swallowed and ScanCompleted is skipped. The
                // finally block still releases the caller with whatever devices were collected.
                if (_asynchronousExecution && _singleRun)
                    OnScanFailed(ex);
            }
            finally
            {
                // This must run on every path. Without it, GetDevices would wait on _event
                // forever.
                _event.Set();
            }
        }

        #endregion
    }
}
