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
    /// A sale on each vending machine family, each device built by DeviceManager from the back
    /// end's device list (the serial-only WMF directly, with a TcpClient: CI has no pty) and joined
    /// to a loopback peer that speaks the machine's side. The back-end stand-in knows card 12345678
    /// with a credit of 4.00 and product 12 at 2.50.
    /// </summary>
    public class VendingDeviceTest
    {
        private static Backend StartBackend(params JObject[] devices)
        {
            var state = JObject.Parse("{\"acceptedCards\":[\"12345678\"],\"credits\":{\"12345678\":4.0},\"products\":{\"12\":{\"name\":\"Cappuccino\",\"price\":2.5}}}");
            state["devices"] = new JArray(devices);
            return TestSupport.StartBackend(state);
        }

        /// <summary>
        /// STX command data ETX, the XOR of command..ETX as two hex digits, ETB.
        /// </summary>
        private static string Frame(string commandAndData)
        {
            var body = commandAndData + "\x03";
            return "\x02" + body + body.Aggregate(0, (x, c) => x ^ c).ToString("X2") + "\x17";
        }

        [Fact]
        public void CoffeeMachineAsksForTheCardsProductAndDebitsItOnce()
        {
            using (var peer = new Peer(_ => null))
            using (var backend = StartBackend(TestSupport.DeviceDto(32, "FrankeSpectra", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{peer.Port},\"RequestTimeout\":3000}}")))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    var machine = TestSupport.SingleDevice<IVendingDevice>(deviceManager);
                    // Identification: ACK, then interface 1 (CSI), system 99, version 000, features 0, level 1.
                    peer.Send(Frame("X"));
                    Assert.Equal("\x06" + Frame("X19900001"), peer.Next("\x17"));

                    // Without a card the inquiry is answered "no action" and nothing is asked.
                    peer.Send(Frame("I0120"));
                    Assert.Equal("\x06" + Frame("I0"), peer.Next("\x17"));

                    Assert.True(new StartVendingCommand(machine, 1, 0, "12345678").Execute());
                    peer.Send(Frame("S"));
                    Assert.StartsWith("\x06\x02S1", peer.Next("\x17"));
                    peer.Send(Frame("I0120"));
                    Assert.Equal("\x06" + Frame("I1"), peer.Next("\x17"));
                    // The debit follows its check with no status request between; a repeated
                    // debit inquiry gets the same answer and is not debited again.
                    peer.Send(Frame("I0121"));
                    Assert.Equal("\x06" + Frame("I1"), peer.Next("\x17"));
                    peer.Send(Frame("I0121"));
                    Assert.Equal("\x06" + Frame("I1"), peer.Next("\x17"));

                    // A frame with a wrong checksum is refused.
                    peer.Send(Frame("S").Replace("50", "51"));
                    Assert.Equal("\x15", peer.Next("\x15"));

                    Assert.Equal("012", (string)JObject.Parse(backend.Received("^/rest-api/device/franke/selection$").Single().Body)["productId"]);
                    Assert.Single(backend.Received("^/rest-api/device/franke/usage$"));
                    Assert.Equal(1.5m, (decimal)backend.State["credits"]["12345678"]);
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }

        [Fact]
        public void PaymentTerminalGrantsTheProductShowsTextsAndReportsTheSale()
        {
            int rxPort = TestSupport.FreePort(), txPort = TestSupport.FreePort();
            var display = new ConcurrentQueue<string>();
            // A vending AMI for product 12, without display texts of its own.
            var dto = TestSupport.DeviceDto(33, "AMI", "LAN", $"{{\"IP\":\"127.0.0.1\",\"RX-Port\":{rxPort},\"TX-Port\":{txPort},\"RequestTimeout\":3000}}");
            dto.Merge(JObject.Parse("{\"task\":\"Vending\",\"productVariantAssignments\":[{\"shelf\":\"12\"}],\"displayTexts\":[]}"));
            using (var backend = StartBackend(dto))
            using (var terminal = new UdpClient(new IPEndPoint(IPAddress.Loopback, txPort)))
            {
                string record = null;
                new Thread(() =>
                {
                    // The AMI's side: polls get the current record, everything else "R"; a granted
                    // credit is dispensed and reported with a debit record, acknowledged with "R".
                    try
                    {
                        while (true)
                        {
                            var remote = new IPEndPoint(IPAddress.Any, 0);
                            var packet = Peer.Latin1.GetString(terminal.Receive(ref remote));
                            if (packet == "R")
                            {
                                record = null;
                                continue;
                            }
                            if (packet.StartsWith("X"))
                                display.Enqueue(packet);
                            if (packet.StartsWith("K"))
                                record = "00" + packet.Substring(1) + "001";
                            var reply = Peer.Latin1.GetBytes(packet == "E" ? record ?? "00000000" : "R");
                            terminal.Send(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, rxPort));
                        }
                    }
                    catch (ObjectDisposedException) { }
                    catch (SocketException) { }
                }) { IsBackground = true }.Start();

                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    var ami = TestSupport.SingleDevice<AUG.AMI>(deviceManager);
                    TestSupport.WaitUntil(() => display.Any(line => line.StartsWith("X1")));
                    Assert.True(new StartVendingCommand(ami, 1, 0, "12345678").Execute());
                    TestSupport.WaitUntil(() => backend.Received("^/rest-api/device/ami/usage$").Any());

                    Assert.Equal("12", (string)JObject.Parse(backend.Received("^/rest-api/device/ami/selection$").Single().Body)["productId"]);
                    Assert.Equal("12", (string)JObject.Parse(backend.Received("^/rest-api/device/ami/usage$").Single().Body)["productId"]);
                    Assert.Equal(1.5m, (decimal)backend.State["credits"]["12345678"]);

                    // A text from the back end clears the screen and writes its lines.
                    while (display.TryDequeue(out _)) { }
                    Assert.True(new DisplayTextCommand(ami, 2, 0, "Closed today").Execute());
                    Assert.Equal("X0", display.First());
                    Assert.Contains(display, line => line.StartsWith("X1") && line.EndsWith("\x03"));
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }

        [Fact]
        public void DebitMachineLogsTheWaiterInAndReportsTheDispensedProduct()
        {
            string record = null;
            var logouts = new ConcurrentQueue<DateTime>();
            using (var backend = StartBackend())
            using (var peer = new Peer(packet =>
            {
                if (packet.Contains("B005"))
                    logouts.Enqueue(DateTime.UtcNow);
                return packet == "E" ? record ?? "00000000" : packet == "R" ? null : "R";
            }))
            {
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var machine = new WMF.EProtokoll.Device(service, settings, eventBroker, peer.Client, 34, "wmf", DeviceTask.Vending, 3000,
                                                        WMF.EProtokoll.Protocol.Internal, null, WMF.EProtokoll.Mode.Debit, false, "12", 5, TimeSpan.FromSeconds(3), null);
                machine.Open();
                try
                {
                    Assert.True(new StartVendingCommand(machine, 1, 0, "12345678").Execute());
                    Assert.True(peer.Saw("A005"));

                    // Waiter 05 drew the machine's product 011, which is product 12 on the back end.
                    record = "05011001";
                    TestSupport.WaitUntil(() => backend.Received("^/rest-api/device/wmf/usage$").Any());
                    record = null;

                    var usage = JObject.Parse(backend.Received("^/rest-api/device/wmf/usage$").Single().Body);
                    Assert.Equal("12", (string)usage["productId"]);
                    Assert.Equal(1, (int)usage["count"]);
                    Assert.True(peer.Saw("B005"));

                    // A session started while the previous one's idle timeout runs is logged out
                    // after its own full timeout, not by the earlier one.
                    Assert.True(new StartVendingCommand(machine, 2, 0, "12345678").Execute());
                    Thread.Sleep(1500);
                    var second = DateTime.UtcNow;
                    var count = logouts.Count;
                    Assert.True(new StartVendingCommand(machine, 3, 0, "12345678").Execute());
                    Assert.True(TestSupport.WaitUntil(() => logouts.Count > count));
                    Assert.True(logouts.Last() - second > TimeSpan.FromSeconds(2.4));
                }
                finally
                {
                    machine.Close();
                }
            }
        }
    }
}
