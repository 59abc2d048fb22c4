/*
 * Tests devices that sync data with the back end or run sessions, each against a peer that plays
 * the unit's side. The access unit test redirects the unit's HTTPS API to an HttpListener whose
 * thread keeps the unit's configuration in a captured string. The locking-system test works
 * through CSV files in a temporary folder. The tanning test answers 8-byte requests on a raw
 * socket. Each test runs a command, then checks both what the back end recorded and what the peer
 * received or wrote.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JallaBex.Device.API;
using JallaBex.Device.Manager;
using Newtonsoft.Json.Linq;
using Xunit;
using TcpClient = JallaBex.Device.IO.TcpClient;

namespace JallaBex.Tests
{
    /// <summary>
    /// The devices that sync with the back end or run sessions: the Onfit access unit, SimonsVoss
    /// SmartXChange and the T-Max manager, each built by DeviceManager from the back end's device
    /// list (the serial-only T-Max directly, with a TcpClient: CI has no pty) against a peer that
    /// does the unit's side.
    /// </summary>
    public class SyncDeviceTest
    {
        /// <summary>
        /// The access unit is reached at https://{IP}/api only; this sends its requests to the
        /// test's plain HTTP peer instead.
        /// </summary>
        private sealed class ToPeer : IWebRequestCreate
        {
            /// <summary>
            /// Must be set before the first request is redirected. It is static because one
            /// registered creator serves every request to the prefix.
            /// </summary>
            public static int Port;
            /// <summary>
            /// Keeps the path and query and replaces only the scheme, host and port.
            /// </summary>
            public WebRequest Create(Uri uri) => WebRequest.CreateHttp($"http://127.0.0.1:{Port}{uri.PathAndQuery}");
        }

        [Fact]
        public void AccessUnitGetsTheAcceptedMembersAndReportsTheCardsItKnows()
        {
            // Only the first member's card is accepted, so only that member is expected in the
            // written configuration.
            var state = JObject.Parse(@"{""acceptedCards"":[""3283263748""],
                ""members"":[{""name"":""Anna Berg"",""cardNumber"":""3283263748"",""customerNumber"":""1001"",""benefitId"":5},
                             {""name"":""Tom Roth"",""cardNumber"":""1144201745"",""customerNumber"":""1002"",""benefitId"":6}],
                ""timeProfiles"":[{""name"":""Fitness"",""benefitId"":5,""availabilities"":[{""dayOfWeek"":1,""startTime"":""07:00:00"",""endTime"":""21:00:00""}]}]}");
            state["devices"] = new JArray(TestSupport.DeviceDto(31, "OnfitAccessUnit", "LAN", "{\"IP\":\"127.0.0.1\",\"Username\":\"admin\",\"Password\":\"pw\",\"RelaisTime\":1000}"));
            // The unit starts with configuration version 17 and three existing users. The sync
            // request's query must carry that version, and none of the old users may remain.
            var config = "<Config Version=\"17\"><Profiles><Profile At=\"0\"><Name/><Schedule/></Profile><Profile At=\"1\"><Name/><Schedule/></Profile></Profiles>"
                + "<Directory><User At=\"0\"><Name>Old One</Name></User><User At=\"1\"><Name>Old Two</Name></User><User At=\"2\"><Name>Old Three</Name></User></Directory></Config>";
            // Card UIDs added here are handed out one per pull request, so the test decides when
            // the unit reports a card.
            var events = new BlockingCollection<string>();
            ToPeer.Port = TestSupport.FreePort();
            // RegisterPrefix affects the whole process, so every later request to this prefix also
            // goes to the peer.
            WebRequest.RegisterPrefix("https://127.0.0.1/api/", new ToPeer());

            using (var backend = TestSupport.StartBackend(state))
            using (var unit = new HttpListener())
            {
                unit.Prefixes.Add($"http://127.0.0.1:{ToPeer.Port}/");
                unit.Start();
                new Thread(() =>
                {
                    // The unit's side: events of its reader go to the pull; a written configuration
                    // decides which cards are valid.
                    try
                    {
                        // The loop ends when the listener is disposed and GetContext throws, which
                        // the catch clauses below swallow.
                        while (true)
                        {
                            var context = unit.GetContext();
                            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                            var path = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                            // The default reply is sent for every other path, including the PUT.
                            var reply = "{\"success\":true,\"result\":{\"id\":\"1\",\"variant\":\"Access Unit\"}}";
                            // config is captured and replaced by each PUT, so the assertions below
                            // read the configuration the device actually wrote. The pull marks a
                            // UID valid only if that configuration contains it.
                            if (path == "GET /api/config")
                                reply = config;
                            else if (path == "PUT /api/config")
                                config = body;
                            else if (path == "GET /api/log/pull")
                                reply = events.TryTake(out var uid, 200)
                                    ? "{\"success\":true,\"result\":{\"events\":[{\"id\":\"1\",\"event\":\"CardEntered\",\"params\":{\"uid\":\"" + uid + "\",\"valid\":" + (config.Contains(uid) ? "true" : "false") + "}}]}}"
                                    : "{\"success\":true,\"result\":{\"events\":[]}}";
                            var bytes = Encoding.UTF8.GetBytes(reply);
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            context.Response.Close();
                        }
                    }
                    catch (HttpListenerException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();

                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    var device = TestSupport.SingleDevice<Onfit.AccessUnit>(deviceManager);
                    // The sync reads the unit's configuration, fetches members from the back end
                    // and writes the result back with a PUT.
                    Assert.True(new SyncOnfitDeviceCommand(device, 1, 0).Execute());

                    // Only the accepted member is written, with the card's UID (little-endian hex)
                    // and the time profile of the member's benefit.
                    Assert.Contains("version=17", backend.Received("^/rest-api/device/onfit/sync$").Single().Query);
                    Assert.Contains("<Card At=\"0\">04A1B2C3</Card>", config);
                    Assert.Contains("Anna Berg", config);
                    Assert.DoesNotContain("Tom Roth", config);
                    // The unit's first user is reused for her; every other one it had is removed.
                    Assert.DoesNotContain("Old", config);
                    // The profile's availability is written with its day and times from the back
                    // end's time profile.
                    Assert.Contains("D=1@07:00-21:00", config);

                    // A card the unit refused is only logged; a valid one is reported as decimal.
                    events.Add("11223344");
                    events.Add("04A1B2C3");
                    // The first UID is not in the written configuration, so its event is marked
                    // invalid and only the second should be reported.
                    TestSupport.WaitUntil(() => backend.Received("^/rest-api/device/onfit/identification$").Any());
                    // The extra wait gives a wrongly reported first card time to arrive, so Single
                    // below would catch it.
                    Thread.Sleep(300);
                    Assert.Equal("3283263748", (string)JObject.Parse(backend.Received("^/rest-api/device/onfit/identification$").Single().Body)["cardInformation"]);
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }

        [Fact]
        public void LockingSystemUploadsTheNewAccessLogRowsAndWritesTheGrantedAndDeniedFiles()
        {
            // A unique folder per run keeps the CSV files apart from other runs.
            var folder = Path.Combine(Path.GetTempPath(), "sxc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string File(string name) => Path.Combine(folder, name);
            System.IO.File.WriteAllText(File("persons.csv"), "PersonId;Name;Card\r\n1;Anna Berg;3283263748\r\n2;Tom Roth;1144201745\r\n");
            // Only person 1 has a permission, and only person 1's card is in acceptedCards.
            System.IO.File.WriteAllText(File("permissions.csv"), "PersonId;Door\r\n1;Entrance\r\n");
            // The two log rows fall on either side of the cutoff passed to the upload command
            // below.
            System.IO.File.WriteAllText(File("log.csv"), "Event;Door;DoorId;PersonId;LastName;FirstName;Transponder;Result;Time\r\n"
                + "Access;Entrance;7;1;Berg;Anna;1A2B;Granted;2026-11-30 08:15:00Z\r\n"
                + "Access;Entrance;7;2;Roth;Tom;1A2C;Granted;2026-12-01 09:30:00Z\r\n");

            var paths = new JObject { ["PathPersons"] = File("persons.csv"), ["PathPermissions"] = File("permissions.csv"), ["PathAccessLog"] = File("log.csv"),
                                      ["PathPermissionGranted"] = File("granted.csv"), ["PathPermissionDenied"] = File("denied.csv") };
            using (var backend = TestSupport.StartBackend(new JObject { ["acceptedCards"] = new JArray("3283263748"),
                ["devices"] = new JArray(TestSupport.DeviceDto(36, "SmartXChange", "LAN", paths.ToString())) }))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    var device = TestSupport.SingleDevice<SimonsVoss.SmartXChange>(deviceManager);
                    // Only rows after the cutoff are uploaded, as the two assertions below check.
                    Assert.True(new SmartXChangeUploadCommand(device, 1, 0, new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc)).Execute());
                    var upload = backend.Received("^/rest-api/device/simonsvoss/smartxchange/upload$").Single().Body;
                    Assert.Contains("Roth;Tom;1A2C;Granted;2026-12-01 09:30:00Z", upload);
                    Assert.DoesNotContain("2026-11-30", upload);

                    // Download splits the persons file into the granted and denied files, each
                    // keeping the header line.
                    device.Download();
                    Assert.Equal("PersonId;Name;Card\r\n1;Anna Berg;3283263748\r\n", System.IO.File.ReadAllText(File("granted.csv")));
                    Assert.Equal("PersonId;Name;Card\r\n2;Tom Roth;1144201745\r\n", System.IO.File.ReadAllText(File("denied.csv")));
                }
                finally
                {
                    deviceManager.Stop();
                    // Removes the temporary files even if an assertion fails.
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void TanningManagerStartsAPaidSessionAndReportsTheBedStates()
        {
            // Changed by the test and read by the peer thread on each status request, to simulate
            // the bed's state changes.
            var status = (byte)0;
            var commands = new BlockingCollection<string>();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                // The manager's side: data reports echo the request, then one byte per address
                // (bed 1 only), then a CRC the device does not check; commands are acknowledged.
                try
                {
                    var socket = listener.AcceptSocket();
                    var request = new byte[8];
                    // Reads fixed 8-byte requests. Any shorter read ends the loop.
                    while (socket.Receive(request) == 8)
                    {
                        var text = Peer.Latin1.GetString(request);
                        // A first byte of 0xC8 marks a command. It is acknowledged and queued for
                        // the test to inspect.
                        if (request[0] == 0xC8)
                        {
                            socket.Send(new byte[] { 0x06, 0x00, 0x06 });
                            commands.Add(text);
                            continue;
                        }
                        var data = new byte[256];
                        // Byte 3 of the request selects the first data byte of the reply: the
                        // current status for 0x84, 123 for 0x8F, and 3 otherwise.
                        data[0] = request[3] == 0x84 ? status : request[3] == 0x8F ? (byte)123 : (byte)3;
                        // The reply is the first 6 request bytes, 256 data bytes and 2 zero bytes
                        // in place of the CRC.
                        socket.Send(request.Take(6).Concat(data).Concat(new byte[2]).ToArray());
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();

            // Customer 501 starts with 20 minutes.
            using (var backend = TestSupport.StartBackend(JObject.Parse("{\"customers\":{\"501\":{\"minutes\":20}}}")))
            {
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                // A single bed at address 1, assigned benefit 8.
                var beds = new List<DeviceBenefitAssignmentDto> { new DeviceBenefitAssignmentDto { BenefitId = 8, Parameters = new Dictionary<string, object> { ["Address"] = 1L } } };
                var manager = new TMax.Manager(service, settings, eventBroker, new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port), 37, "tmax", 5000, beds);
                manager.Open();
                try
                {
                    // The first status report shows the manager has opened and polled the bed.
                    Assert.NotNull(backend.WaitFor("^/rest-api/device/tmax/manager/status$", TimeSpan.FromSeconds(5)));

                    var parameters = new Dictionary<string, object> { ["address"] = 1L, ["customerId"] = 501L, ["duration"] = 120L };
                    Assert.True(new TMax.Manager.StartSessionCommand(manager, 9, 0, parameters).Execute());
                    // Bed 1 for 2 minutes, mode 1 (timer, energize after the delay), no delay.
                    Assert.True(commands.TryTake(out var start, 5000));
                    Assert.Equal("\xC8\x1E\x01\x02\x01\x00\x00\xEA", start);
                    // The usage report carries the command id 9 and a success flag.
                    var usage = JObject.Parse(backend.Received("^/rest-api/device/tmax/manager/usage$").Single().Body);
                    Assert.True((bool)usage["success"]);
                    Assert.Equal(9, (int)usage["commandId"]);
                    // The customer's minutes drop from 20 to 18 for the 2-minute session.
                    Assert.Equal(18, (int)backend.State["customers"]["501"]["minutes"]);

                    // The bed turns on, then dirty: each change is reported; a dirty bed is reset.
                    status = 3;
                    // Each new status value must be reported before the next one is set, or a
                    // change could be missed between polls.
                    TestSupport.WaitUntil(() => backend.Received("^/rest-api/device/tmax/manager/status$").Count >= 2);
                    status = 4;
                    TestSupport.WaitUntil(() => backend.Received("^/rest-api/device/tmax/manager/status$").Count >= 3);
                    var states = backend.Received("^/rest-api/device/tmax/manager/status$").Select(r => (int)JObject.Parse(r.Body)["status"][0]["status"]);
                    // The reports show each change in order: the first report's 0, then 3, then 4.
                    Assert.Equal(new[] { 0, 3, 4 }, states);
                    // Resetting the dirty bed sends a second command, whose bytes are checked
                    // below.
                    Assert.True(new TMax.Manager.ResetDirtyCommand(manager, 10, 0, new Dictionary<string, object> { ["address"] = 1L }).Execute());
                    Assert.True(commands.TryTake(out var stop, 5000));
                    Assert.Equal("\xC8\x1E\x01\x00\x01\x00\x00\xE8", stop);
                }
                finally
                {
                    manager.Close();
                    // Stopping the listener after Close releases the port used by this test.
                    listener.Stop();
                }
            }
        }
    }
}
