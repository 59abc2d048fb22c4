/*
 * Tests the device scanner's datagram handling and what is built from it. A canned GET reply is
 * parsed into a device configuration, and the other tests build on that device: they write it
 * back, see a write refused, or save and reload it. Writes go to a fake device bound to loopback
 * port 8216, which hands the request text back to the test and answers with result codes. A scan
 * whose broadcast socket cannot be bound must return null. Every writing test binds that same
 * port, so they rely on xUnit running the tests of one class one after another.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LORRIVEX.Comms.DeviceScanner;
using Xunit;

namespace LORRIVEX.Tests
{
    public class DeviceScannerTest
    {
        private const string Reply = "#GET;IFMAC:00A0C4E1F203;IP=010.000.000.020;DHCPON=0;NETNAME=Door;RSBAUD=0E04;PROT:0701;ADR=007;SN:1000F203;FW:11.80;";

        // As LORRIVEXNetwork.ProcessDatagrams turns one queued datagram (the whole 1024-byte
        // receive buffer) into a device.
        private static DeviceConfiguration Scanned(string reply, string from)
        {
            // The whole 1024-byte buffer is parsed, so the zero bytes after the reply are part of
            // the input, just as in the receive path.
            byte[] datagram = new byte[1024];
            Encoding.ASCII.GetBytes(reply).CopyTo(datagram, 0);
            // The preamble has to match before the body is taken.
            Assert.True(GATUDPProtocol.CheckDatagramPreamble("#GET;", datagram, datagram.Length));
            var parameters = LORRIVEXDeviceParameters.ParseDatagram(GATUDPProtocol.GetDatagramBody(datagram, datagram.Length), new DateTime(2024, 5, 1, 12, 0, 0));
            // The sender address is stored and then locked read-only; FromNetwork reads it back as
            // the last known address.
            parameters["_LastKnownAddress"] = from;
            parameters.SetReadOnly("_LastKnownAddress", true);
            return DeviceConfiguration.FromNetwork(parameters);
        }

        [Fact]
        public void ScanReplyBecomesDevice()
        {
            var device = Scanned(Reply, "127.0.0.1");

            Assert.Equal("00:A0:C4:E1:F2:03", device.MACAddress);
            Assert.Equal("10.0.0.20", device.IPAddress);
            Assert.Equal("38400(19200|38400|57600)", device.BaudRate);
            Assert.Equal("FLEX", device.Protocol);
            Assert.Equal("7", device.SerialDeviceAddress);
            Assert.Equal("11.8.0", device.FirmwareVersion);
            // Port 8216 is added by the configuration, because the stored address string carries
            // no port.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 8216), device.LastKnownAddress);
            Assert.False(device.CanChangeParameter("SN"));
            Assert.True(device.CanChangeParameter("NETNAME"));
            // A freshly scanned device has no pending user changes.
            Assert.False(device.IsModified);
        }

        [Fact]
        public void ScanWhoseBroadcastFailsEndsWithoutResult()
        {
            // An address this machine does not hold (TEST-NET-1): the broadcast socket cannot be
            // bound, and the scan ends with no result instead of ending the process.
            var settings = new GeneralSettings
            {
                UseAllNetworkInterfaces = false,
                UseAdvancedInterfaceSettings = true,
                IPAddress = IPAddress.Parse("192.0.2.1"),
                SubnetMask = "255.255.255.255",
            };

            // The expected outcome is null, rather than an empty result or an exception.
            Assert.Null(new LORRIVEXNetworkScanner().Scan(settings));
        }

        // The device answers the SET datagram with the given codes, from port 8216 of 127.0.0.1.
        private static string Write(DeviceConfiguration device, string codes, out bool success)
        {
            // Binding loopback 8216 puts the fake device at the scanned LastKnownAddress, so
            // UpdateDeviceByIP reaches it.
            using (var fakeDevice = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8216)))
            {
                // The fake device runs on its own task, so its blocking Receive waits while
                // UpdateDeviceByIP sends and waits for the reply on the test thread.
                Task<string> answer = Task.Run(() =>
                {
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    string request = Encoding.ASCII.GetString(fakeDevice.Receive(ref sender));
                    byte[] reply = Encoding.ASCII.GetBytes("#SET;MAC=00A0C4E1F203;" + codes);
                    fakeDevice.Send(reply, reply.Length, sender);
                    return request;
                });
                // The success flag follows the reply codes: in the tests below, 0 is accepted and
                // -4 is refused.
                success = new LORRIVEXNetwork(new GeneralSettings(), 1, 1).UpdateDeviceByIP(device, 1);
                return answer.Result;
            }
        }

        [Fact]
        public void ChangedSettingsAreWrittenWithSetDatagram()
        {
            var device = Scanned(Reply, "127.0.0.1");
            // The MAC is set to its current value and goes out as IFMAC to name the target. ADR
            // equals the scanned 7, so it is left out of the datagram.
            device.SetUserParameter("MAC", device.MACAddress);
            device.SetUserParameter("NETNAME", "Gate");
            device.SetUserParameter("RSBAUD", "57600(19200|38400|57600)");
            device.SetUserParameter("ADR", "7");
            Assert.True(device.IsModified);

            // A 0 code for each written parameter marks it applied, which clears IsModified and
            // updates NetBiosName.
            string sent = Write(device, "NETNAME=0;RSBAUD=0;", out bool success);

            // Only what differs is sent; 57600 is bit 3 of the device's baud rate table.
            Assert.Equal("SET;IFMAC=00A0C4E1F203;NETNAME=Gate;RSBAUD=8;", sent);
            Assert.True(success);
            Assert.Equal("Gate", device.NetBiosName);
            Assert.False(device.IsModified);
        }

        [Fact]
        public void RefusedSettingStaysPending()
        {
            var device = Scanned(Reply, "127.0.0.1");
            device.SetUserParameter("MAC", device.MACAddress);
            device.SetUserParameter("NETNAME", "Gate");

            // A -4 code leaves NETNAME pending and is reported in LastErrors.
            Write(device, "NETNAME=-4;", out bool success);

            Assert.False(success);
            Assert.Equal("Parameter 'NETNAME' could not be set (invalid value)", string.Join("", device.LastErrors.DescriptiveTexts));
            Assert.True(device.IsModified);
        }

        [Fact]
        public void ConfigurationIsSavedAndLoaded()
        {
            var saved = new NetworkConfiguration();
            saved.Devices.Add(Scanned(Reply, "127.0.0.1"));
            // This device differs only in MAC and NETNAME, so both devices keep the same IP
            // address.
            saved.Devices.Add(Scanned(Reply.Replace("00A0C4E1F203", "00A0C4E1F204").Replace("NETNAME=Door", "NETNAME=Gate"), "127.0.0.1"));
            saved.Devices[0].Description = "Front door";
            // Saving to a StringWriter and loading from its text gives a round trip without using
            // the disk.
            var xml = new StringWriter();
            saved.Save(xml);

            var loaded = NetworkConfiguration.Load(new StringReader(xml.ToString()));

            Assert.Equal(2, loaded.Devices.Count);
            Assert.Equal("Front door", loaded.Devices[0].Description);
            Assert.Equal("00:A0:C4:E1:F2:04", loaded.Devices[1].MACAddress);
            Assert.Equal("Gate", loaded.Devices[1].NetBiosName);
            Assert.Equal("38400(19200|38400|57600)", loaded.Devices[1].BaudRate);
            Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0), loaded.Devices[0].LastScanTime);
            Assert.False(loaded.Devices[0].CanChangeParameter("SN"));
            // Both configured 10.0.0.20: the conflict is found again on load.
            Assert.True(loaded.Devices[0].HasConflict);
            // Finding the conflict again while loading does not mark the configuration modified.
            Assert.False(loaded.Modified);
        }
    }
}
