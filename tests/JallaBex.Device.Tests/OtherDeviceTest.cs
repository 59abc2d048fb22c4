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
    /// The cash drawer and the relay board, the board built by DeviceManager from the back end's
    /// device list (the serial-only drawer directly, with a TcpClient: CI has no pty), each joined
    /// to a loopback peer that speaks the device's side.
    /// </summary>
    public class OtherDeviceTest
    {
        private static JObject[] States(Backend backend, int count) => TestSupport.Bodies(backend, "^/rest-api/device/cashdrawer/state$", count);

        [Fact]
        public void CashDrawerOpensOnCommandAndReportsOpenedAndClosed()
        {
            // DT105: "DG 2\r" asks for the firmware (answered up to CR), 07 opens and is answered
            // with the state 10 0F (opened); 14 0F comes unasked when the drawer is shut.
            using (var backend = TestSupport.StartBackend())
            using (var peer = new Peer(command => command == "DG 2\r" ? "GT 0 1 DT105 V 1.0\r" : command == "\x07" ? "\x10\x0F" : ""))
            {
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var drawer = new Gigatek.DT105(service, settings, eventBroker, peer.Client, 9, "drawer", 3000);
                drawer.Open();
                try
                {
                    Assert.Equal("DG 2\r", peer.Next());
                    Assert.True(new OpenCashDrawerCommand(drawer, 1, 0, 42, CashDrawerOpeningReason.Sale).Execute());
                    Assert.Equal("\x07", peer.Next());
                    var opened = Assert.Single(States(backend, 1));

                    peer.Send("\x14\x0F");
                    var closed = States(backend, 2).Last();

                    Assert.Equal(CashDrawerState.Open, opened["state"].ToObject<CashDrawerState>());
                    Assert.Equal(CashDrawerOpeningReason.Sale, opened["reason"].ToObject<CashDrawerOpeningReason>());
                    Assert.Equal(42, (long)opened["userId"]);
                    Assert.Equal(CashDrawerState.Closed, closed["state"].ToObject<CashDrawerState>());
                }
                finally
                {
                    drawer.Close();
                }
            }
        }

        [Fact]
        public void RelayBoardSwitchesBetweenItsRelaysFromTheOpenUsageCount()
        {
            // EREL112: "V" answers 8 bytes of firmware, "R" the relay bit mask, "D<n>"/"O<n>"
            // switch relay mask n on/off. The board starts with relay 2 on.
            var relays = 0b10;
            using (var peer = new Peer(command =>
            {
                if (command == "V") return "1.02\0\0\0\0";
                if (command == "R") return ((char)relays).ToString();
                var mask = int.Parse(command.Substring(1));
                relays = command[0] == 'D' ? relays | mask : relays & ~mask;
                return "\x06";
            }))
            using (var backend = TestSupport.StartBackend(new JObject { ["benefitUsages"] = JArray.Parse("[{\"deviceId\":4}]"),
                ["devices"] = new JArray(TestSupport.DeviceDto(4, "EREL", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{peer.Port},\"RequestTimeout\":3000}}")) }))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    var board = TestSupport.SingleDevice<IBenefitUsageDevice>(deviceManager);
                    // Opening starts the poll: one open usage switches from relay 2 to relay 1.
                    Assert.Equal(new[] { "V", "R", "O2", "D1" }, Enumerable.Range(0, 4).Select(_ => peer.Next()));
                    Assert.Equal(0b01, relays);

                    backend.State["benefitUsages"][0]["closed"] = true;
                    Assert.True(new UpdateBenefitUsagesCommand(board, 2, 0).Execute());

                    Assert.Equal(new[] { "R", "O1", "D2" }, Enumerable.Range(0, 3).Select(_ => peer.Next()));
                    Assert.Equal(0b10, relays);
                    Assert.Equal(2, backend.Received("^/rest-api/device/erel/count$").Count(r => r.Query == "?deviceId=4"));
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }
    }
}
