/*
 * Tests one reader per protocol group, each fed by a loopback Peer whose answer function plays the
 * reader's side while the back end records identification requests. Serial-only readers are
 * constructed directly over the peer's client and opened by the test. LAN-capable ones are put in
 * the back end's device list and built and opened by the started DeviceManager. Every test closes
 * or stops its device in a finally block so the reader's connection ends even when an assertion
 * fails.
 */
using System;
using System.Collections.Concurrent;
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
    /// One read per reader protocol group against a loopback peer that speaks the reader's side. A
    /// reader the factory can open over LAN is built and opened by DeviceManager from the back-end
    /// stand-in's device list; a serial-only class is built by hand with a TcpClient.
    /// </summary>
    public class ReaderTest
    {
        /// <summary>
        /// TestSupport.Bodies returns the parsed JSON bodies of requests to the identification
        /// path, given how many are expected.
        /// </summary>
        private static JObject[] Identifications(Backend backend, int count) => TestSupport.Bodies(backend, "/identification$", count);

        /// <summary>
        /// Both test card numbers are accepted, so a read of either reaches the identification
        /// request.
        /// </summary>
        private static Backend StartBackend(params JObject[] devices) => TestSupport.StartBackend(new JObject { ["acceptedCards"] = new JArray("12345678", "P0012345"), ["devices"] = new JArray(devices) });

        [Fact]
        public void TextLineScannerReportsDigitsAsCardNumberAndOtherTextAsQrCode()
        {
            using (var backend = StartBackend())
            using (var peer = new Peer(_ => null))
            {
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var scanner = new Honeywell.MS7120(service, settings, eventBroker, peer.Client, 5, "scanner", 5000, false);
                scanner.Open();
                try
                {
                    // Two CR-terminated labels are sent in one write, so the scanner must split
                    // them. The first has leading zeros that the expected card number does not
                    // have; the second contains a letter.
                    peer.Send("00012345678\rP0012345\r");

                    var requests = Identifications(backend, 2);
                    Assert.Equal(2, requests.Length);
                    Assert.Equal("12345678", (string)requests[0]["cardInformation"]);
                    Assert.Equal("P0012345", (string)requests[1]["cardInformation"]);
                    // Only the types are compared, so the test holds whatever names the two types
                    // carry.
                    Assert.NotEqual((string)requests[0]["cardType"], (string)requests[1]["cardType"]);
                }
                finally
                {
                    scanner.Close();
                }
            }
        }

        [Fact]
        public void PolledReaderTurnsTheTagUidIntoADecimalCardNumberAndBlinksGreen()
        {
            // Only the first poll returns a tag and every later poll returns the short reply, so
            // exactly one identification is expected. Interlocked keeps the count exact if the
            // peer calls the answer function off the test thread.
            var polls = 0;
            using (var peer = new Peer(line =>
                line.StartsWith("0500") ? (Interlocked.Increment(ref polls) == 1 ? "000101000400BC614E\r" : "0000\r")
                : line.StartsWith("0004") ? "000454574E33\r"
                : "00\r"))
            using (var backend = StartBackend(TestSupport.DeviceDto(6, "Elatec", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{peer.Port},\"Protocol\":\"Simple\"}}")))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    Assert.Equal("12345678", (string)Identifications(backend, 1).Single()["cardInformation"]);
                    // Green LED blinks 250 ms on, 250 ms off, the times little-endian.
                    Assert.True(peer.Got("041402FA00FA00\r"));
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }

        [Fact]
        public void CommandScannerAnswersTheRevisionQueryAndStillReadsBarcodes()
        {
            using (var backend = StartBackend())
            using (var peer = new Peer(chunk => chunk == "\x16M\rREVINF." ? "REVINFProduct Name: MS7580\r\nSoftware Revision: 1.2\r\nSerial Number: 42\r\n\x06." : null))
            {
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var scanner = new Honeywell.MS7580(service, settings, eventBroker, peer.Client, 7, "scanner", 5000, false);
                scanner.Open();
                try
                {
                    // The first status report carries the device information the scanner built
                    // from the revision reply.
                    var status = backend.WaitFor("^/rest-api/device/7/status$", TimeSpan.FromSeconds(5));
                    Assert.Equal("Honeywell MS7580 (Firmware 1.2; Serial No. 42)", status.DeviceInformation);

                    // A barcode line is still read as a card after the query exchange.
                    peer.Send("12345678\r");
                    Assert.Equal("12345678", (string)Identifications(backend, 1).Single()["cardInformation"]);
                }
                finally
                {
                    scanner.Close();
                }
            }
        }

        [Fact]
        public void MagstripeReaderTakesTheConfiguredTrackAndAcceptsWithOk()
        {
            // Only the version query is answered. Every other chunk gets no reply.
            using (var peer = new Peer(chunk => chunk == "\x16ver\r\n" ? "\x02" + "0,UCE v1.2#45\r\n" : null))
            using (var backend = StartBackend(TestSupport.DeviceDto(8, "TeratronikUCardEasy", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{peer.Port},\"Track\":2}}")))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    // Track 1 failed (status 20), track 2 read: status 99, data, then the XOR over the data.
                    var track = ";12345678?";
                    // The check character is computed as the XOR of every track character, so
                    // editing track keeps the frame valid.
                    var lrc = (char)track.Aggregate(0, (x, c) => x ^ c);
                    peer.Send("\x02" + "20\x1c" + "99" + track + lrc + "\r\n");

                    Assert.Equal("12345678", (string)Identifications(backend, 1).Single()["cardInformation"]);
                    // The reader is sent the ok acknowledgement after an accepted read.
                    Assert.True(peer.Got("\x16ok\r\n"));
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }
    }
}
