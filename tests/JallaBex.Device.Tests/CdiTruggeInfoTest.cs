/*
 * Drives DeviceManager end to end. Each test seeds the test back end with one device, starts the
 * device manager and plays the device over its own protocol. It then checks the replies on the
 * wire and what the device manager posted to the back end. The card arrives as 4E61BC00 from the
 * CDI and the terminal, with its bytes reversed, and as 00BC614E from the tap; in both cases the
 * back end is expected to receive 12345678.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.StandIn;
using JallaBex.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JallaBex.Tests
{
    /// <summary>
    /// The PS-Tec control behind the CDI service (127.0.0.1:8100, where CdiClient always dials), the
    /// Trugge IQ tap controller (XML over UDP) and the IDTronic Info6000 terminal (it dials in), each
    /// built and opened by DeviceManager from the back-end stand-in's device list, the test playing
    /// the peer. Card 00BC614E (12345678) is accepted.
    /// </summary>
    public class CdiTruggeInfoTest
    {
        /// <summary>
        /// Builds the back-end state: the JSON in more, plus the accepted card list and a single
        /// device 30 with the given model, a LAN connection and the configuration JSON.
        /// </summary>
        private static JObject State(string model, string configurations, string more = "{}")
        {
            var state = JObject.Parse(more);
            state["acceptedCards"] = new JArray("12345678");
            state["devices"] = new JArray(TestSupport.DeviceDto(30, model, "LAN", configurations));
            return state;
        }

        [Fact]
        public void CdiAccessRequestBecomesAnIdentificationAndItsAnswer()
        {
            // The listener must be up before the device manager starts, since the CDI client dials
            // port 8100 and the test accepts that connection.
            var cdi = new TcpListener(IPAddress.Loopback, 8100);
            cdi.Start();
            using (var backend = TestSupport.StartBackend(State("PSTecControl", "{\"IP\":\"127.0.0.1\",\"Port\":10001}")))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                using (var socket = cdi.AcceptSocket())
                using (var stream = new NetworkStream(socket))
                {
                    socket.ReceiveTimeout = 10000;
                    var reader = new JsonTextReader(new StreamReader(stream)) { SupportMultipleContent = true };
                    // SupportMultipleContent lets the reader take JSON objects one after another
                    // from the same stream.
                    Func<JObject> next = () => { reader.Read(); return JObject.Load(reader); };
                    // Sends an access request for the card and returns the next object, which must
                    // answer it by carrying the request's ID as RequestID.
                    Func<string, JObject> access = card =>
                    {
                        var request = new JObject { ["ID"] = Guid.NewGuid(), ["CommandTypeName"] = "CDI_Shared.DataObjects.AccessRequest", ["DeviceIp"] = "127.0.0.1", ["DevicePort"] = 10001, ["CardNumber"] = card };
                        socket.Send(Encoding.UTF8.GetBytes(request.ToString()));
                        var response = next();
                        Assert.Equal((string)request["ID"], (string)response["RequestID"]);
                        return response;
                    };

                    // The device manager's first message registers the configured device.
                    var added = next();
                    var granted = access("4E61BC00");
                    // A stray byte is dropped with the message it spoils, not kept before the next.
                    socket.Send(new[] { (byte)'x' });
                    Thread.Sleep(300);
                    // Card 01 is not in the accepted list, so access is refused.
                    var refused = access("01");

                    Assert.Equal("CDI_Shared.DataObjects.AddDeviceRequest", (string)added["CommandTypeName"]);
                    Assert.Equal(10001, (int)added["DevicePort"]);
                    Assert.Equal("CDI_Shared.DataObjects.AccessRequestResponse", (string)granted["CommandTypeName"]);
                    Assert.True((bool)granted["AccessGranted"]);
                    Assert.False((bool)refused["AccessGranted"]);
                    Assert.Equal("12345678", (string)JObject.Parse(backend.Received("^/rest-api/device/pstec/identification$")[0].Body)["cardInformation"]);
                }
                deviceManager.Stop();
                cdi.Stop();
            }
        }

        [Fact]
        public void TapSaleIsCheckedPricedAndReportedAndStartVendingOpensTheAllowedTaps()
        {
            // The device manager sends to TX-Port, where the test's socket listens, and receives
            // on RX-Port, where the test sends.
            int txPort = TestSupport.FreePort(), rxPort = TestSupport.FreePort();
            using (var tap = new UdpClient(new IPEndPoint(IPAddress.Loopback, txPort)) { Client = { ReceiveTimeout = 10000 } })
            using (var backend = TestSupport.StartBackend(State("TruggeIQ", $"{{\"IP\":\"127.0.0.1\",\"RX-Port\":{rxPort},\"TX-Port\":{txPort}}}", "{\"truggeTaps\":[{\"tap\":2,\"price\":3.5}]}")))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                IPEndPoint from = null;
                Action<string> send = xml => tap.Send(Encoding.UTF8.GetBytes(xml), Encoding.UTF8.GetByteCount(xml), new IPEndPoint(IPAddress.Loopback, rxPort));
                Func<XElement> next = () => XElement.Parse(Encoding.UTF8.GetString(tap.Receive(ref from)));

                // Two units at tap 2, priced 3.5 each, give the GRANTSALE price 7,00, written with
                // a decimal comma.
                send("<CHECKSALE><ID>00BC614E</ID><TAP>2</TAP><QTY>2</QTY></CHECKSALE>");
                var grant = next();
                send("<SUCCESSSALE><ID>00BC614E</ID><TAP>2</TAP><QTY>2</QTY><PRICE>7,00</PRICE><PRODUCT>Weizen</PRODUCT></SUCCESSSALE>");
                var usage = backend.WaitFor("^/rest-api/device/trugge/iq/usage$", TimeSpan.FromSeconds(10));
                // Queues a StartVending command for device 30 and the accepted card on the back
                // end, for the device manager to pick up.
                backend.Enqueue(JObject.Parse($"{{\"type\":{(int)DeviceManagerCommandType.StartVending},\"fkDevice\":30,\"parameters\":{{\"cardNumber\":\"12345678\"}}}}"));
                var start = next();

                Assert.Equal("GRANTSALE", grant.Name.LocalName);
                Assert.Equal("7,00", (string)grant.Element("PRICE"));
                Assert.Equal("12345678", (string)JObject.Parse(usage.Body)["cardInformation"]);
                Assert.Equal(2, (int)JObject.Parse(usage.Body)["drinkTap"]);
                Assert.Equal("STARTSALE", start.Name.LocalName);
                // There is one digit per tap, so the 1 in second place opens tap 2, the only tap
                // with a price.
                Assert.Equal("010000000", (string)start.Element("OPEN"));
                deviceManager.Stop();
            }
        }

        [Fact]
        public void DialledInTerminalGetsItsBedsAndCardDecisions()
        {
            var port = TestSupport.FreePort();
            // Appliance 1 on device 30 has 6 base minutes plus 4 intervals of 2 minutes, priced at
            // 7.5 plus 1.0 per interval.
            var appliances = "{\"appliances\":[{\"deviceId\":30,\"id\":1,\"name\":\"Sun1\",\"baseDuration\":6,\"basePrice\":7.5,\"intervalCount\":4,\"intervalDuration\":2,\"intervalPrice\":1.0,\"purchasingType\":3}]}";
            using (var backend = TestSupport.StartBackend(State("IDTronicInfo6000", $"{{\"IP\":\"127.0.0.1\",\"ServerPort\":{port},\"PreActiveTime\":60,\"PostActiveTime\":120}}", appliances)))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                using (var terminal = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 })
                {
                    var stream = terminal.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    Func<string, string> send = frame =>
                    {
                        var bytes = Encoding.ASCII.GetBytes(frame + "\n");
                        stream.Write(bytes, 0, bytes.Length);
                        // Each reply is read up to the newline, and trailing NUL characters are
                        // cut off before it is compared.
                        return reader.ReadLine().TrimEnd('\0');
                    };

                    // Values follow from the appliance: MAXTIME is 6+4×2 = 14, MINPRICE is 7.5×100
                    // = 750 and STEPPRICE is 1.0×100 = 100. PRETIME and AFTER TIME come from the
                    // configuration, and slot 2 has no appliance, so it shows NAME:null.
                    Assert.StartsWith("CMD:0;SOLARIUMID:1;NAME:Sun1;MINTIME:6;MAXTIME:14;STEPTIME:2;MINPRICE:750;STEPPRICE:100;PRETIME:60;AFTER TIME:120;SHOPPINGCART:0;SOLARIUMID:2;NAME:null;", send("CMD:0;"));
                    Assert.Equal("CMD:1;STATUS:OK;NAME: ;CREDIT:0;SOLARIUMID:1;SHOWPRICE:1;", send("CMD:1;ID:4E61BC00;SOLARIUMID:1;"));
                    Assert.Equal("CMD:1;STATUS:ERROR;", send("CMD:1;ID:01;SOLARIUMID:1;"));
                    Assert.Equal("CMD:2;STATUS:OK;", send("CMD:2;ID:4E61BC00;SOLARIUMID:1;TIME:10;"));
                }
                // The bed selection is posted to the back end with the card as 12345678.
                Assert.Equal("12345678", (string)JObject.Parse(backend.Received("^/rest-api/device/idtronic/info/selection$")[0].Body)["cardInformation"]);
                deviceManager.Stop();
            }
        }
    }
}
