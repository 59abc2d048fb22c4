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
    /// Datalogic symbology prefixes. Each scanner is built as DeviceManager builds it (a TcpClient
    /// in place of its serial port) and joined to a loopback peer that answers its queries.
    /// </summary>
    public class ScannerTest
    {
        private static readonly Encoding latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Opens the scanner against a peer that answers its queries, sends the labels one write
        /// each and returns the device information it reported and the identifications.
        /// </summary>
        private static JObject[] Scan(Func<DeviceManagerService, MemorySettings, EventBroker, TcpClient, Device.Manager.Device> create, Func<string, string> answer, string[] labels, out string information)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Socket socket = null;
            var accepted = new ManualResetEvent(false);
            new Thread(() =>
            {
                socket = listener.AcceptSocket();
                accepted.Set();
                var buffer = new byte[1024];
                int count;
                try
                {
                    while ((count = socket.Receive(buffer)) > 0)
                    {
                        var reply = answer(latin1.GetString(buffer, 0, count));
                        if (reply != null)
                            socket.Send(latin1.GetBytes(reply));
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();

            using (var backend = TestSupport.StartBackend(JObject.Parse("{\"acceptedCards\":[\"12345678\",\"P0012345\"]}")))
            {
                var settings = new MemorySettings();
                var eventBroker = TestSupport.CreateEventBroker();
#pragma warning disable 618
                Assert.True(new AuthenticationService(settings, eventBroker).Login("dm-1", "secret", backend.Url).Result);
#pragma warning restore 618
                var scanner = create(new DeviceManagerService(settings, eventBroker), settings, eventBroker, new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
                scanner.Open();
                try
                {
                    information = backend.WaitFor("/status$", TimeSpan.FromSeconds(5)).DeviceInformation;
                    Assert.True(accepted.WaitOne(5000));
                    foreach (var label in labels)
                    {
                        socket.Send(latin1.GetBytes(label));
                        Thread.Sleep(300);
                    }
                    Thread.Sleep(500);
                    return backend.Received("/identification$").Select(r => JObject.Parse(r.Body)).ToArray();
                }
                finally
                {
                    scanner.Close();
                    socket?.Close();
                    listener.Stop();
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
            // The last label has no label id: it is refused, not cut by an id such as "\0\0".
            var identifications = Scan((service, settings, eventBroker, client) => new Datalogic.Magellan1500(service, settings, eventBroker, client, 13, "magellan", 5000, false),
                chunk => chunk == "\x69" ? "\x01\x02MMGL1500\x03\x02S42\x03\x02" + "A1.0\x03\x04" : null, new[] { "#00012345678\rQRP0012345\r12345678\r" }, out var information);

            Assert.Equal("Datalogic Magellan 1500i (Application 1.0; Model No. MGL1500; Serial No. 42)", information);
            Assert.Equal(new[] { "12345678", "P0012345" }, CardInformation(identifications));
        }
    }
}
