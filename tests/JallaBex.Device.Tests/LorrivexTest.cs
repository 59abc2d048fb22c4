using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JallaBex.Tests
{
    /// <summary>
    /// One job per LORRIVEX device family, each device built as DeviceManager builds it, against the
    /// DirectConnect adapter or Relaxx server stand-in and the back-end stand-in. The G7 terminals
    /// are missing here: their WebSocketClient cannot be created under Mono.
    /// </summary>
    public class LorrivexTest
    {
        /// <summary>
        /// Mono does not implement ServiceController, so the monitor of the adapter's Windows service
        /// cannot be created (its constructor reads the service status); the shared client gets an
        /// inert one, which Connect then keeps. Everything else runs as the service runs it.
        /// </summary>
        private static void GiveClientInertServiceMonitor()
        {
            typeof(LORRIVEX.DirectConnect.Client).GetField("serviceMonitor", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(LORRIVEX.DirectConnect.Client.Instance, FormatterServices.GetUninitializedObject(typeof(JallaBex.Service.ServiceMonitor)));
        }

        /// <summary>
        /// DirectConnect.Client always dials 127.0.0.1:8238, so the adapter stand-in listens there.
        /// </summary>
        [Fact]
        public void DirectConnectAccessCardReadGetsTheBackEndsDecision()
        {
            using (var backend = TestSupport.StartBackend(JObject.Parse("{\"acceptedCards\":[\"1234\"]}")))
            using (var adapter = new DirectConnectAdapter())
            {
                adapter.Start();
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var access = new LORRIVEX.DirectConnect.Access(service, settings, eventBroker, 5, "door", 3000, "127.0.0.1", 8000u, null);
                GiveClientInertServiceMonitor();
                access.Open();
                try
                {
                    var accepted = adapter.CardRead("5", "1234");
                    var refused = adapter.CardRead("5", "999");

                    Assert.True((bool)accepted["Parameters"]["IsAuthorized"]);
                    Assert.Equal("Welcome;", (string)accepted["Parameters"]["Texts"]);
                    Assert.False((bool)refused["Parameters"]["IsAuthorized"]);
                    Assert.Equal(1, (int)refused["Parameters"]["RejectionCode"]);
                    var posted = backend.Received("^/rest-api/device/lorrivex/access/identification$");
                    Assert.Equal(new[] { "1234", "999" }, posted.Select(r => (string)JObject.Parse(r.Body)["cardInformation"]));
                }
                finally
                {
                    access.Close();
                }
            }
        }

        /// <summary>
        /// Check-in writes every card of the member to the locker server in the configured group;
        /// check-out removes them again.
        /// </summary>
        [Fact]
        public void RelaxxCheckinAndCheckoutWriteAndRemoveTheMembersCards()
        {
            var state = JObject.Parse("{\"relaxxAuthorizations\":[" +
                "{\"recordId\":\"9f1c2f4e-0000-4000-8000-000000000001\",\"firstName\":\"Ann\",\"lastName\":\"Lee\",\"cardNumber\":\"1234\",\"customerNumber\":\"M-1\"}," +
                "{\"recordId\":\"9f1c2f4e-0000-4000-8000-000000000002\",\"firstName\":\"Ann\",\"lastName\":\"Lee\",\"cardNumber\":\"5678\",\"customerNumber\":\"M-1\"}]}");
            using (var backend = TestSupport.StartBackend(state))
            using (var server = new RelaxxServer(TestSupport.FreePort(), "LORRIVEX", "Staff", "Members"))
            {
                server.Start();
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var relaxx = new LORRIVEX.Relaxx(service, settings, eventBroker, 6, "lockers", 3000, "127.0.0.1", server.Port, "LORRIVEX", "members");
                relaxx.Open();
                try
                {
                    Assert.True(new CheckinEventCommand(relaxx, 1, 0, "1234").Execute());

                    var members = (string)server.Groups.Single(g => (string)g["Name"] == "Members")["RecordId"];
                    Assert.Equal(new[] { "1234", "5678" }, server.Tags.Select(t => (string)t["CardUID"]).OrderBy(c => c));
                    Assert.All(server.Tags, t => Assert.Equal(members, (string)t["AuthorizationGroupRecordId"]));
                    Assert.All(server.Tags, t => Assert.Equal("M-1", (string)t["MemberNumber"]));

                    Assert.True(new CheckoutEventCommand(relaxx, 2, 0, "5678").Execute());
                    Assert.Empty(server.Tags);
                }
                finally
                {
                    relaxx.Close();
                }
            }
        }
    }
}
