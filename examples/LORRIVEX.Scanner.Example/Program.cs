// Example for LORRIVEX.Comms.DeviceScanner: scans for LORRIVEX devices from one local address,
// reads the first one, changes its network name and writes it back.
// Usage: LORRIVEX.Scanner.Example.exe [--mac MAC] [--name NAME] [local address, default 127.0.0.1]
//   --mac MAC  skips the scan and addresses the device with that MAC at the given address.
using System;
using System.Net;
using System.Threading.Tasks;
using LORRIVEX.Comms.DeviceScanner;

namespace LORRIVEX.Scanner.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string mac = null, name = "EXAMPLE-" + DateTime.Now.ToString("HHmmss"), address = "127.0.0.1";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--mac") mac = args[++i];
                else if (args[i] == "--name") name = args[++i];
                else address = args[i];
            }

            // Scan from this one address only; the mask 255.255.255.255 makes the "broadcast" a
            // unicast to the address itself.
            var settings = new GeneralSettings
            {
                UseAllNetworkInterfaces = false,
                UseAdvancedInterfaceSettings = true,
                IPAddress = IPAddress.Parse(address),
                SubnetMask = "255.255.255.255",
            };

            DeviceConfiguration device;
            if (mac == null)
            {
                Console.WriteLine("Scanning from {0} ...", address);
                if (Type.GetType("Mono.Runtime") != null)
                    Console.WriteLine("(On Mono the scan fails and finds nothing: Socket.ReceiveMessageFrom is not implemented there. --mac MAC starts at the read step.)");
                DeviceConfiguration[] found = new LORRIVEXNetworkScanner().Scan(settings) ?? new DeviceConfiguration[0];
                Console.WriteLine("Found {0} device(s)", found.Length);
                foreach (var d in found)
                    Console.WriteLine("  {0}  {1}  {2}  {3} FW {4}", d.MACAddress, d.EffectiveIPAddress, d.NetBiosName, d.DeviceType, d.FirmwareVersion);
                if (found.Length == 0)
                    return 1;
                device = found[0];
            }
            else
            {
                device = new DeviceConfiguration { MACAddress = GATUDPProtocol.DecodeMACAddress(GATUDPProtocol.EncodeMACAddress(mac)) };
                device.LastKnownAddress = new IPEndPoint(IPAddress.Parse(address), GATUDPProtocol.LORRIVEX_UDP_SERVER_PORT);
            }

            var network = new LORRIVEXNetwork(settings, 1, 1);
            Console.WriteLine("Reading {0} at {1} ...", device.MACAddress, device.LastKnownAddress.Address);
            if (!Read(network, device) || device.LastScanTime == null)
            {
                Console.WriteLine("The device did not answer.");
                return 1;
            }
            Console.WriteLine("  {0}", device.GetCurrentParameters());

            // The update names its device by MAC, so MAC goes into the user set with the change.
            device.SetUserParameter("MAC", device.MACAddress);
            device.SetUserParameter("NETNAME", name);
            Console.WriteLine("Writing: {0}", device.GetUpdateParameters().BuildUnicastDatagram("SET;"));
            bool written = network.UpdateDeviceByIP(device, 2);
            Console.WriteLine("  written: {0}{1}", written, device.LastErrors == null ? "" : ", errors: " + string.Join("; ", device.LastErrors.DescriptiveTexts));

            Read(network, device);
            Console.WriteLine("Read back: NETNAME = {0}", device.NetBiosName);
            return written && device.NetBiosName == name ? 0 : 1;
        }

        // RefreshDevice ends its wait on SocketError.TimedOut; Mono reports a receive timeout as
        // WouldBlock, so there it would wait on for a device that does not answer.
        private static bool Read(LORRIVEXNetwork network, DeviceConfiguration device)
        {
            return Task.Run(() => network.RefreshDevice(device)).Wait(5000);
        }
    }
}
