using System;
using System.Linq;
using System.Threading;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.Manager;
using JallaBex.StandIn;
using JallaBex.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JallaBex.Tests
{
    /// <summary>
    /// One job per LORRIVEX terminal, the device built, opened and commanded by DeviceManager from the
    /// back-end stand-in's device list, against the DirectConnect adapter stand-in (127.0.0.1:8238,
    /// the address DirectConnect.Client always dials) or the Relaxx server stand-in. The G7 terminals
    /// are missing here: their WebSocketClient cannot be created under Mono.
    /// </summary>
    public class LorrivexTerminalTest
    {
        /// <summary>
        /// The state every terminal job starts from: card 1234 accepted with 5.00 credit, products 3
        /// (1.50) and 4 (9.00), and a time rate of 5.00 for 10 minutes plus 0.50 a minute for device 21.
        /// </summary>
        private static JObject State(params JObject[] devices)
        {
            var state = JObject.Parse("{\"acceptedCards\":[\"1234\"],\"balances\":{\"1234\":5.0}," +
                "\"prices\":[{\"productId\":\"3\",\"price\":1.5},{\"productId\":\"4\",\"price\":9.0}]," +
                "\"benefits\":[{\"deviceId\":21,\"baseSeconds\":600,\"basePrice\":5.0,\"intervals\":4,\"intervalSeconds\":60,\"intervalPrice\":0.5}]}");
            state["devices"] = new JArray(devices);
            return state;
        }

        /// <summary>
        /// Runs a job against the device manager as the service starts it, logged in to the back-end
        /// stand-in with the given state, once all its devices are open. The shared DirectConnect
        /// client gets an inert service monitor before it connects (Mono has no ServiceController);
        /// everything else runs as the service runs it.
        /// </summary>
        private static void Run(JObject state, Action<Backend, DirectConnectAdapter> job, DirectConnectAdapter adapter = null)
        {
            using (var backend = TestSupport.StartBackend(state))
            using (adapter = adapter ?? new DirectConnectAdapter())
            {
                adapter.Start();
                TestSupport.GiveDirectConnectClientInertServiceMonitor();
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    job(backend, adapter);
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }

        /// <summary>
        /// Queues a back-end command and waits until the device manager has run it (and deleted it).
        /// </summary>
        private static void Command(Backend backend, DeviceManagerCommandType type, long device, string parameters = "{}")
        {
            var command = backend.Enqueue(JObject.Parse($"{{\"type\":{(int)type},\"fkDevice\":{device},\"parameters\":{parameters}}}"));
            Assert.NotNull(backend.WaitFor($"^/rest-api/devicemanager/command/{command["databaseId"]}$", TimeSpan.FromSeconds(10)));
        }

        private static decimal Balance(Backend backend)
        {
            return (decimal)backend.State["balances"]["1234"];
        }

        private static JObject Body(Backend backend, string path)
        {
            return JObject.Parse(backend.WaitFor($"^/rest-api/device/lorrivex/{path}$", TimeSpan.FromSeconds(10)).Body);
        }

        /// <summary>
        /// A Time 6800 asking for the online price ("Modus" 1): an accepted card is answered with
        /// rejection code 0xF1 and the back end's price for the asked duration to show; a refused
        /// card with code 1; the started action becomes the usage, billed at that price.
        /// </summary>
        [Fact]
        public void TimeSelectionShowsTheBackEndsPriceAndTheStartIsBilled()
        {
            Run(State(TestSupport.DeviceDto(21, "LORRIVEXTime6800", "LAN", "{\"IP\":\"127.0.0.1\",\"Modus\":1}")), (backend, adapter) =>
            {
                var accepted = adapter.CardRead("21", "1234", parameters: new JObject { ["Duration"] = 720 });
                var refused = adapter.CardRead("21", "999", parameters: new JObject { ["Duration"] = 720 });
                adapter.Send("FL_ActionStartedNotification", "21", new JObject { ["CardNumber"] = "1234", ["CardType"] = "Mifare", ["ActionDuration"] = 720 });

                Assert.Equal(0xF1, (int)accepted["Parameters"]["RejectionCode"]);
                Assert.Equal("6.0;", (string)accepted["Parameters"]["Texts"]);
                Assert.Equal(1, (int)refused["Parameters"]["RejectionCode"]);
                Assert.Equal(720, (int)Body(backend, "time/usage")["duration"]);
                Assert.Equal(-1.0m, Balance(backend));
            });
        }

        /// <summary>
        /// A TimeAxx shower is an Access terminal: a card read is the access identification. Its
        /// initialization switches the shower on and sets the access screen to the back end's duration.
        /// </summary>
        [Fact]
        public void TimeAxxIsInitializedWithTheBackEndsDurationAndAdmitsByIdentification()
        {
            var state = State(TestSupport.DeviceDto(22, "LORRIVEXTimeAxx", "LAN", "{\"IP\":\"127.0.0.1\"}"));
            state["benefits"][0]["deviceId"] = 22;
            Run(state, (backend, adapter) =>
            {
                Command(backend, DeviceManagerCommandType.InitializeDevice, 22);
                var accepted = adapter.CardRead("22", "1234");

                Assert.Equal("True", adapter.GetConfiguration("22", "Configuration.Application.General.Enable LORRIVEX Shower"));
                Assert.Equal("600000", adapter.GetConfiguration("22", "Configuration.Application.Timeouts.Access allowed screen"));
                Assert.True((bool)accepted["Parameters"]["IsAuthorized"]);
                Assert.Equal("1234", (string)Body(backend, "access/identification")["cardInformation"]);
            });
        }

        /// <summary>
        /// UpdateBenefits writes the back end's time rate into a Time 6100; InitializeDevice does the
        /// same for both sunbeds of a Time 6802 (through its first connection) and sets a Vending
        /// 6150's currency from its country.
        /// </summary>
        [Fact]
        public void UpdateBenefitsAndInitializeDeviceConfigureTheTerminals()
        {
            var state = State(TestSupport.DeviceDto(21, "LORRIVEXTime6100", "LAN", "{\"IP\":\"127.0.0.1\"}"),
                TestSupport.DeviceDto(23, "LORRIVEXTime6802", "LAN", "{\"IP\":\"127.0.0.1\"}"),
                TestSupport.DeviceDto(41, "LORRIVEXVending6150", "LAN", "{\"IP\":\"127.0.0.1\"}"));
            ((JArray)state["benefits"]).Add(JObject.Parse("{\"deviceId\":23,\"baseSeconds\":300,\"basePrice\":2.5,\"intervals\":2,\"intervalSeconds\":30,\"intervalPrice\":0.25}"));
            Run(state, (backend, adapter) =>
            {
                Command(backend, DeviceManagerCommandType.UpdateBenefits, 21);
                Command(backend, DeviceManagerCommandType.InitializeDevice, 23);
                Command(backend, DeviceManagerCommandType.InitializeDevice, 41);

                Assert.Equal("5.00", adapter.GetConfiguration("21", "Configuration.Application.Standard rate.price for the first step").Replace(',', '.'));
                Assert.Equal("60", adapter.GetConfiguration("21", "Configuration.Application.steps.Time between two steps"));
                foreach (var sunbed in new[] { "Sunbed 1", "Sunbed 2" })
                    Assert.Equal("300", adapter.GetConfiguration("23 (Sunbed 1)", $"Configuration.Application.{sunbed}.Steps.Active time for base step"));
                Assert.Equal("978", adapter.GetConfiguration("41", "Configuration.Application.Cashless Device.Default currency code"));
            });
        }

        /// <summary>
        /// A Vending 6150: identification gives the card's credit, a selection its price (refused
        /// when the credit does not cover it), a successful vend and a revalue change the credit.
        /// </summary>
        [Fact]
        public void VendingIdentifiesSellsAndRevalues()
        {
            Run(State(TestSupport.DeviceDto(41, "LORRIVEXVending6150", "LAN", "{\"IP\":\"127.0.0.1\"}")), (backend, adapter) =>
            {
                var identified = adapter.CardRead("41", "1234");
                var sold = adapter.Send("FL_ProductVendingRequest", "41", new JObject { ["CardUID"] = "1234", ["ProductId"] = 3 });
                var refused = adapter.Send("FL_ProductVendingRequest", "41", new JObject { ["CardUID"] = "1234", ["ProductId"] = 4 });
                var ended = adapter.Send("FL_EndOfVendRequest", "41", new JObject { ["CardUID"] = "1234", ["ProductId"] = 3, ["Status"] = "Successfull" });
                var revalued = adapter.Send("FL_RevalueRequest", "41", new JObject { ["CardUID"] = "1234", ["RevalueAmount"] = 10 });

                Assert.Equal(5.0m, (decimal)identified["Parameters"]["AvailableCash"]);
                Assert.True((bool)sold["Parameters"]["ProductAllowed"]);
                Assert.Equal(1.5m, (decimal)sold["Parameters"]["OnlineProductPrice"]);
                Assert.False((bool)refused["Parameters"]["ProductAllowed"]);
                Assert.Equal(0, (int)ended["Parameters"]["StatusCode"]);
                Assert.Equal(0, (int)revalued["Parameters"]["StatusCode"]);
                Assert.Equal(13.5m, Balance(backend));
            });
        }

        /// <summary>
        /// A Vending 6100 Trugge: the card read names the product, the back end decides on the
        /// card's credit and its text is shown; the finished vend becomes the usage.
        /// </summary>
        [Fact]
        public void TruggeVendingIsDecidedOnTheProductAndBilled()
        {
            Run(State(TestSupport.DeviceDto(51, "LORRIVEXVending6100Trugge", "LAN", "{\"IP\":\"127.0.0.1\"}")), (backend, adapter) =>
            {
                var allowed = adapter.CardRead("51", "1234", parameters: new JObject { ["CurrentProductKey"] = 3, ["RequestedAmountKey"] = 1 });
                var refused = adapter.CardRead("51", "1234", parameters: new JObject { ["CurrentProductKey"] = 4, ["RequestedAmountKey"] = 1 });
                adapter.Send("FL_ActionStartedNotification", "51", new JObject { ["CardNumber"] = "1234", ["CardType"] = "Mifare", ["CurrentProductKey"] = 3, ["RequestedAmountKey"] = 1, ["Vending6100Status"] = "Ok" });

                Assert.True((bool)allowed["Parameters"]["IsAuthorized"]);
                Assert.Equal("1.50;", (string)allowed["Parameters"]["Texts"]);
                Assert.False((bool)refused["Parameters"]["IsAuthorized"]);
                Assert.Equal("Insufficient credit;", (string)refused["Parameters"]["Texts"]);
                Assert.Equal(3, (int)Body(backend, "vending/trugge/usage")["productKey"]);
                Assert.Equal(3.5m, Balance(backend));
            });
        }

        /// <summary>
        /// A Writer 5300: a detected card is identified (green for an accepted card, red for another);
        /// the locker commands read the card's locker segment to the back end, write a six-hour
        /// validity and reset it to now, through the adapter.
        /// </summary>
        [Fact]
        public void WriterIdentifiesTheCardAndReadsWritesAndResetsItsLocker()
        {
            Run(State(TestSupport.DeviceDto(31, "LORRIVEXWriter5300", "COM", "{\"COM-Port\":\"COM9\"}")), (backend, adapter) =>
            {
                adapter.Detect("31", "999");
                adapter.WaitFor(m => (string)m["Caption"] == "CR_SetOutputsRequest", TimeSpan.FromSeconds(10));
                adapter.Detect("31", "1234", JObject.Parse("{\"CardType\":\"Mifare\",\"LockerOneInUse\":true,\"LockerOneNumber\":17,\"ExpiryDate\":\"2026-01-01T00:00:00\"}"));
                Command(backend, DeviceManagerCommandType.ReadLockerInfo, 31, "{\"cardNumber\":\"1234\"}");
                Command(backend, DeviceManagerCommandType.WriteLockerInfo, 31, "{\"cardNumber\":\"1234\"}");
                var written = (DateTime)adapter.Devices["31"]["Card"]["LockerInfo"]["ExpiryDate"];
                Command(backend, DeviceManagerCommandType.ResetLockerInfo, 31, "{\"cardNumber\":\"1234\"}");
                var reset = (DateTime)adapter.Devices["31"]["Card"]["LockerInfo"]["ExpiryDate"];

                var signals = adapter.Devices["31"]["Signals"].Select(s => s["Parameters"]).ToList();
                Assert.True((bool)signals[0]["redLEDActive"]);
                Assert.True((bool)signals[1]["greenLEDActive"]);
                Assert.Equal(new[] { "999", "1234" }, backend.Received("^/rest-api/device/lorrivex/writer/identification$").Select(r => (string)JObject.Parse(r.Body)["cardInformation"]));
                Assert.Equal(17, (int)Body(backend, "writer/lockerinfo")["lockerSegments"][0]["lockerNumber"]);
                Assert.Equal(6, Math.Round((written - reset).TotalHours));
            });
        }

        /// <summary>
        /// A NetWriter: the detected card's hexadecimal UID is identified as its decimal number; the
        /// locker commands read both segments to the back end, give the free one a six-hour validity
        /// and end it again.
        /// </summary>
        [Fact]
        public void NetWriterIdentifiesTheCardAndReadsWritesAndResetsItsLockers()
        {
            Run(State(TestSupport.DeviceDto(32, "LORRIVEXNetWriter", "LAN", "{\"IP\":\"127.0.0.1\"}")), (backend, adapter) =>
            {
                adapter.Detect("32", "000004D2", lockerSegments: JArray.Parse("[{\"SegmentId\":1,\"LockerNumber\":17,\"IsLocked\":true,\"ValidFrom\":\"2026-01-01T08:00:00\",\"ValidTo\":\"2026-01-01T14:00:00\"}," +
                    "{\"SegmentId\":2,\"LockerNumber\":18,\"IsLocked\":false,\"ValidFrom\":\"2025-01-01T08:00:00\",\"ValidTo\":\"2025-01-01T14:00:00\"}]"));
                Command(backend, DeviceManagerCommandType.ReadLockerInfo, 32, "{\"cardNumber\":\"1234\"}");
                Command(backend, DeviceManagerCommandType.WriteLockerInfo, 32, "{\"cardNumber\":\"1234\"}");
                var written = (JObject)adapter.Devices["32"]["Card"]["LockerSegments"][1].DeepClone();
                Command(backend, DeviceManagerCommandType.ResetLockerInfo, 32, "{\"cardNumber\":\"1234\"}");
                var reset = adapter.Devices["32"]["Card"]["LockerSegments"][1];

                Assert.Equal("1234", (string)Body(backend, "writer/identification")["cardInformation"]);
                Assert.Equal("Green", (string)adapter.Devices["32"]["Signals"][0]["Parameters"]["color"]);
                Assert.Equal(new[] { 17, 18 }, Body(backend, "writer/lockerinfo")["lockerSegments"].Select(s => (int)s["lockerNumber"]));
                Assert.Equal(6, Math.Round(((DateTime)written["ValidTo"] - (DateTime)written["ValidFrom"]).TotalHours));
                Assert.Equal(0, Math.Round(((DateTime)reset["ValidTo"] - (DateTime)written["ValidFrom"]).TotalHours));
            });
        }

        /// <summary>
        /// An Access terminal's card read gets the back end's decision: card 1234 is let in with the
        /// back end's text, card 999 is refused with code 1; both numbers reach the back end.
        /// </summary>
        [Fact]
        public void AccessCardReadGetsTheBackEndsDecision()
        {
            Run(State(TestSupport.DeviceDto(5, "LORRIVEXAccess", "LAN", "{\"IP\":\"127.0.0.1\"}")), (backend, adapter) =>
            {
                var accepted = adapter.CardRead("5", "1234");
                var refused = adapter.CardRead("5", "999");

                Assert.True((bool)accepted["Parameters"]["IsAuthorized"]);
                Assert.Equal("Welcome;", (string)accepted["Parameters"]["Texts"]);
                Assert.False((bool)refused["Parameters"]["IsAuthorized"]);
                Assert.Equal(1, (int)refused["Parameters"]["RejectionCode"]);
                var posted = backend.Received("^/rest-api/device/lorrivex/access/identification$");
                Assert.Equal(new[] { "1234", "999" }, posted.Select(r => (string)JObject.Parse(r.Body)["cardInformation"]));
            });
        }

        /// <summary>
        /// ReadMasterKey reads the site key from a FL terminal's configuration and reports it.
        /// </summary>
        [Fact]
        public void ReadMasterKeyReportsTheTerminalsSiteKey()
        {
            Run(State(TestSupport.DeviceDto(5, "LORRIVEXAccess", "LAN", "{\"IP\":\"127.0.0.1\"}")), (backend, adapter) =>
            {
                Command(backend, DeviceManagerCommandType.ReadMasterKey, 5);

                Assert.Equal("A0A1A2A3A4A5", (string)backend.State["masterKeys"]["5"]);
            }, new DirectConnectAdapter { SiteKey = "A0A1A2A3A4A5" });
        }

        /// <summary>
        /// UpdateLockerCards makes the locker server's locker cards those the back end lists: new
        /// ones are saved in the configured group, one no longer listed is deleted.
        /// </summary>
        [Fact]
        public void RelaxxUpdateLockerCardsMirrorsTheBackEndsList()
        {
            var state = JObject.Parse("{\"lockerCards\":[{\"recordId\":\"9f1c2f4e-0000-4000-8000-0000000000a1\",\"cardNumber\":\"L-100\"},{\"recordId\":\"9f1c2f4e-0000-4000-8000-0000000000a2\",\"cardNumber\":\"L-200\"}]}");
            using (var server = new RelaxxServer(TestSupport.FreePort(), "LORRIVEX", "Staff", "Members"))
            {
                server.Tags.Add(JObject.Parse("{\"RecordId\":\"9f1c2f4e-0000-4000-8000-0000000000a9\",\"CardUID\":\"L-900\",\"MemberNumber\":\"LockerCard\"}"));
                state["devices"] = new JArray(TestSupport.DeviceDto(6, "LORRIVEXRelaxx", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{server.Port},\"GroupName\":\"Members\"}}"));
                server.Start();
                Run(state, (backend, adapter) =>
                {
                    Command(backend, DeviceManagerCommandType.UpdateLockerCards, 6);

                    var members = (string)server.Groups.Single(g => (string)g["Name"] == "Members")["RecordId"];
                    Assert.Equal(new[] { "L-100", "L-200" }, server.Tags.Select(t => (string)t["CardUID"]).OrderBy(c => c));
                    Assert.All(server.Tags, t => Assert.Equal(members, (string)t["AuthorizationGroupRecordId"]));
                });
            }
        }

        /// <summary>
        /// Check-in writes every card of the member to the locker server in the configured group;
        /// check-out removes them again.
        /// </summary>
        [Fact]
        public void RelaxxCheckinAndCheckoutWriteAndRemoveTheMembersCards()
        {
            using (var server = new RelaxxServer(TestSupport.FreePort(), "LORRIVEX", "Staff", "Members"))
            {
                var state = State(TestSupport.DeviceDto(6, "LORRIVEXRelaxx", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{server.Port},\"GroupName\":\"Members\"}}"));
                state["relaxxAuthorizations"] = JArray.Parse("[" +
                    "{\"recordId\":\"9f1c2f4e-0000-4000-8000-000000000001\",\"firstName\":\"Ann\",\"lastName\":\"Lee\",\"cardNumber\":\"1234\",\"customerNumber\":\"M-1\"}," +
                    "{\"recordId\":\"9f1c2f4e-0000-4000-8000-000000000002\",\"firstName\":\"Ann\",\"lastName\":\"Lee\",\"cardNumber\":\"5678\",\"customerNumber\":\"M-1\"}]");
                server.Start();
                Run(state, (backend, adapter) =>
                {
                    Command(backend, DeviceManagerCommandType.EventCheckin, 6, "{\"cardNumber\":\"1234\"}");

                    var members = (string)server.Groups.Single(g => (string)g["Name"] == "Members")["RecordId"];
                    Assert.Equal(new[] { "1234", "5678" }, server.Tags.Select(t => (string)t["CardUID"]).OrderBy(c => c));
                    Assert.All(server.Tags, t => Assert.Equal(members, (string)t["AuthorizationGroupRecordId"]));
                    Assert.All(server.Tags, t => Assert.Equal("M-1", (string)t["MemberNumber"]));

                    Command(backend, DeviceManagerCommandType.EventCheckout, 6, "{\"cardNumber\":\"5678\"}");
                    Assert.Empty(server.Tags);
                });
            }
        }
    }
}
