using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;
using TcpClient = JallaBex.Device.IO.TcpClient;

namespace JallaBex.Tests
{
    /// <summary>
    /// The scanner rules ReaderTest leaves out: Newland's AIM identifier and the Zebra and
    /// Datalogic symbology prefixes. DeviceManager's factory opens these scanners only on a serial
    /// port, so each is built with its arguments and a TcpClient in place of the port, joined to a
    /// loopback peer that answers its queries.
    /// </summary>
    public class ScannerTest
    {
        /// <summary>
        /// Opens the scanner against a peer that answers its queries, sends the labels one write
        /// each and returns the device information it reported and the identifications.
        /// </summary>
        private static JObject[] Scan(Func<DeviceManagerService, MemorySettings, EventBroker, TcpClient, Device.Manager.Device> create, Func<string, string> answer, string[] labels, out string information)
        {
            using (var peer = new Peer(answer))
            using (var backend = TestSupport.StartBackend(JObject.Parse("{\"acceptedCards\":[\"12345678\",\"P0012345\"]}")))
            {
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var scanner = create(service, settings, eventBroker, peer.Client);
                scanner.Open();
                try
                {
                    information = backend.WaitFor("/status$", TimeSpan.FromSeconds(5)).DeviceInformation;
                    foreach (var label in labels)
                    {
                        peer.Send(label);
                        Thread.Sleep(300);
                    }
                    Thread.Sleep(500);
                    return backend.Received("/identification$").Select(r => JObject.Parse(r.Body)).ToArray();
                }
                finally
                {
                    scanner.Close();
                }
            }
        }

        private static string[] CardInformation(JObject[] identifications) => identifications.Select(i => (string)i["cardInformation"]).ToArray();

        [Fact]
        public void NewlandScannerRefusesALabelWithoutAimIdentifierAndStripsIt()
        {
            var query = "~\x01" + "0000@QRYPDN,FWV,HWV,PSN;\x03";
            var reply = "\x02\x01" + "0000@QRYPDNProduct Name: FR40\x06,FWVFirmware Version: 1.0\x06,HWVHardware Version: A\x06,PSNProduct Serial Number: 42\x06;\x03";

            var identifications = Scan((service, settings, eventBroker, client) => new Newland.FR40(service, settings, eventBroker, client, 11, "newland", 5000, false),
                chunk => chunk == query ? reply : null, new[] { "12345678\r", "]C012345678\r" }, out var information);

            Assert.Equal("FR40 (Firmware 1.0; Hardware Rev. A; Serial No. 42)", information);
            Assert.Equal(new[] { "12345678" }, CardInformation(identifications));
        }

        [Fact]
        public void ZebraScannerInCdcModeStripsTheCodeIdentifier()
        {
            // The SSI probe stays unanswered, so the scanner falls back to CR LF text lines.
            var identifications = Scan((service, settings, eventBroker, client) => new Zebra.DS2208(service, settings, eventBroker, client, 12, "zebra", 5000, false),
                chunk => null, new[] { "D00012345678\r\nP01P0012345\r\n" }, out _);

            Assert.Equal(new[] { "12345678", "P0012345" }, CardInformation(identifications));
        }

        [Fact]
        public void MagellanScannerAnswersIdentificationAndStripsTheLabelId()
        {
            // "FF" (EAN-8) is cut whole, not as "F" (EAN-13). The last label has no label id: it is
            // refused, not cut by an id such as "\0\0".
            var identifications = Scan((service, settings, eventBroker, client) => new Datalogic.Magellan1500(service, settings, eventBroker, client, 13, "magellan", 5000, false),
                chunk => chunk == "\x69" ? "\x01\x02MMGL1500\x03\x02S42\x03\x02" + "A1.0\x03\x04" : null, new[] { "#00012345678\rQRP0012345\rFF12345670\r12345678\r" }, out var information);

            Assert.Equal("Datalogic Magellan 1500i (Application 1.0; Model No. MGL1500; Serial No. 42)", information);
            Assert.Equal(new[] { "12345678", "P0012345", "12345670" }, CardInformation(identifications));
        }
    }
}
