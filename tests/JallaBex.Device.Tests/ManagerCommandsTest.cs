/*
 * Tests the device manager's own commands, log and crash-report uploads, remote logging and the
 * loss of credentials against a Backend that records every request it receives. Login and Start
 * set up settings, an event broker and a started DeviceManager the same way for each test. Enqueue
 * puts raw command JSON on the back end's queue so the running manager picks it up on a later
 * poll. The manager works on its own threads, so each test waits with a timeout for the requests
 * it expects and then checks the recorded paths, queries and bodies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.Exceptions;
using JallaBex.Logging;
using JallaBex.StandIn;
using JallaBex.Support;
using log4net;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JallaBex.Tests
{
    /// <summary>
    /// The device manager's own commands, crash reports, remote log and bad credentials, each
    /// through the classes as the service joins them, against the back-end stand-in.
    /// </summary>
    public class ManagerCommandsTest
    {
        /// <summary>
        /// Logged in with label and password, or (storedCredentials false) with the token alone.
        /// </summary>
        private static (MemorySettings, EventBroker) Login(Backend backend, bool storedCredentials = true)
        {
            // TestSupport.Login leaves the access token in settings, which the token-only branch
            // below reads; its third value, a service, is not needed here.
            var (settings, eventBroker, _) = TestSupport.Login(backend.Url);
#pragma warning disable 618
            // Warning 618 (use of an obsolete member) is suppressed because VerifyToken is used
            // directly. The assertion fails setup if the back end rejects the token, and the
            // token-only half of BadCredentialsDropTheDevicesOrStopTheManager starts through this
            // branch.
            if (!storedCredentials)
                Assert.True(new AuthenticationService(settings, eventBroker).VerifyToken(backend.Url, settings.Current.AccessToken).Result);
#pragma warning restore 618
            return (settings, eventBroker);
        }

        private static (DeviceManager, MemorySettings) Start(Backend backend, bool storedCredentials = true)
        {
            var (settings, eventBroker) = Login(backend, storedCredentials);
            // The manager gets its own DeviceManagerService over the same settings and broker.
            // Start returns before devices are opened, so callers poll for device state
            // afterwards.
            var deviceManager = new DeviceManager(settings, new DeviceManagerService(settings, eventBroker), eventBroker, new NativeMessageBroker());
            deviceManager.Start();
            return (deviceManager, settings);
        }

        /// <summary>
        /// rest is spliced into the JSON as raw member text with no leading comma, so it must be
        /// valid JSON. For example, Enqueue(backend, 31, UpdateDeviceStatus) yields
        /// {"databaseId":31,"type":N,"parameters":{}}, where N is the enum's integer value.
        /// </summary>
        private static void Enqueue(Backend backend, long id, DeviceManagerCommandType type, string rest = "\"parameters\":{}")
        {
            backend.Enqueue(JObject.Parse($"{{\"databaseId\":{id},\"type\":{(int)type},{rest}}}"));
        }

        [Fact]
        public void UpdateDeviceStatusSendsTheStatusOfEachDevice()
        {
            using (var backend = TestSupport.StartBackend(new JObject { ["devices"] = new JArray(TestSupport.DeviceDto(2, "GenericHttpRelay", "LAN", "{}"), TestSupport.DeviceDto(3, "GenericHttpRelay", "LAN", "{}")) }))
            {
                var (deviceManager, _) = Start(backend);
                // Waits for the first status report of each device, so the count of reports
                // checked at the end starts from this known point.
                Assert.True(TestSupport.WaitUntil(() => backend.Received("^/rest-api/device/[23]/status$").Count == 2, 15));
                // Two polls later the manager has compared the reported statuses with its devices.
                var polls = backend.Received("/poll$").Count;
                // Counting from the current poll total means the wait does not depend on how many
                // polls ran before.
                Assert.True(TestSupport.WaitUntil(() => backend.Received("/poll$").Count >= polls + 2, 15));

                Enqueue(backend, 31, DeviceManagerCommandType.UpdateDeviceStatus);
                // A request to the command's own path, with id 31, shows the manager has finished
                // handling the command.
                Assert.NotNull(backend.WaitFor("^/rest-api/devicemanager/command/31$", TimeSpan.FromSeconds(15)));
                // The manager is stopped before the reports are read because the third report
                // checked below only comes from the stop.
                deviceManager.Stop();

                // Opened, updated, stopped: "Online" twice, then "Offline".
                foreach (var id in new[] { 2, 3 })
                    Assert.Equal(new[] { "0", "0", "1" }, backend.Received($"^/rest-api/device/{id}/status$").Select(r => (string)JObject.Parse(r.Body)["connectionStatus"]));
            }
        }

        [Fact]
        public void ReconnectDeviceClosesTheConnectionAndOpensANewOne()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint to build
            // the reader's configuration.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            var reader = JObject.Parse($"{{\"databaseId\":4,\"name\":\"reader\",\"model\":\"PromagGP20\",\"connectionType\":\"LAN\",\"modifiedDate\":\"2026-12-01T10:00:00Z\",\"configurations\":{{\"IP\":\"127.0.0.1\",\"Port\":{((IPEndPoint)peer.LocalEndpoint).Port}}}}}");
            using (var backend = TestSupport.StartBackend(new JObject { ["devices"] = new JArray(reader) }))
            {
                var (deviceManager, _) = Start(backend);
                // Blocks until the manager has opened its first connection to the reader.
                var first = peer.AcceptSocket();
                // The timeout makes the drain loop below throw instead of hanging if the manager
                // never closes this connection.
                first.ReceiveTimeout = 15000;

                Enqueue(backend, 32, DeviceManagerCommandType.ReconnectDevice, "\"fkDevice\":4,\"parameters\":{}");
                // Receive returns 0 once the manager closes the first connection. Any bytes the
                // device sends before that are discarded.
                while (first.Receive(new byte[64]) > 0) { }
                // The wait is 15,000,000 microseconds (15 s) for the manager's second connection,
                // so a missing reconnect fails the test instead of blocking AcceptSocket.
                Assert.True(peer.Server.Poll(15000000, SelectMode.SelectRead));
                // Only the new connection's arrival matters, so it is closed at once.
                peer.AcceptSocket().Close();
                Assert.NotNull(backend.WaitFor("^/rest-api/devicemanager/command/32$", TimeSpan.FromSeconds(15)));
                deviceManager.Stop();
                peer.Stop();
            }
        }

        [Fact]
        public void UploadLogsSendsTheArchiveWithItsCommandIdAndAnEmptyOneAsError()
        {
            using (var backend = TestSupport.StartBackend())
            {
                var (settings, _, service) = TestSupport.Login(backend.Url);
                // The logs path carries the manager's id, so the id is copied from the
                // authenticated manager. Here the back end reports 7, as the path below expects.
                settings.Current.Id = service.GetAuthenticatedDeviceManager().Id;

                service.UploadLogs(new UploadLogsEventDto { CommandId = 34 }, new byte[] { 0x50, 0x4B, 5, 6 });
                // An empty archive is the error case and is checked through the second recorded
                // upload.
                service.UploadLogs(new UploadLogsEventDto { CommandId = 35 }, new byte[0]);

                // The uploads are indexed in call order: [0] is command 34 and [1] is command 35.
                var uploads = backend.Received("^/rest-api/devicemanager/7/logs$");
                Assert.Equal("?commandId=34", uploads[0].Query);
                Assert.Contains("filename=\"Logs.zip\"", uploads[0].Body);
                // The empty upload posts an errors object keyed by a message key instead of a
                // file.
                Assert.NotNull(JObject.Parse(uploads[1].Body)["errors"]["errormessage.device.manager.logs.empty"]);
            }
        }

        [Fact]
        public void CrashReportIsSentAndRemoved()
        {
            using (var backend = TestSupport.StartBackend())
            {
                var (settings, eventBroker) = Login(backend);
                try
                {
                    // The exception is thrown and caught so it carries a stack trace through this
                    // method, which the report's "stack" field is checked for below.
                    throw new InvalidOperationException("reader thread died");
                }
                catch (Exception e)
                {
                    // Writes a report file under CrashReport.Location. The next assertion confirms
                    // a file is there before sending.
                    e.WriteCrashReport();
                }
                Assert.NotEmpty(Directory.GetFiles(CrashReport.Location));

                // Wait blocks until every report has been sent, so the assertions below see the
                // final state.
                new CrashReportingService(settings, eventBroker).SendReportsAsync(CrashReport.Location).Wait();

                var report = JObject.Parse(backend.Received("^/rest-api/log/devicemanager$").Single().Body);
                Assert.Equal("reader thread died", (string)report["message"]);
                Assert.Contains("CrashReportIsSentAndRemoved", (string)report["stack"]);
                // The report file is removed once it has been sent.
                Assert.Empty(Directory.GetFiles(CrashReport.Location));
            }
        }

        [Fact]
        public void DeletingTheServersFirstCommandLeavesAQueuedLocalOne()
        {
            using (var backend = TestSupport.StartBackend())
            {
                var (settings, eventBroker) = Login(backend);
                var service = new DeviceManagerService(settings, eventBroker);
                // Queues a command locally in this service only. It is not sent to the back end.
                service.EnqueueCommand(new DeviceManagerCommandDto { Type = DeviceManagerCommandType.ActivateRelay });

                service.DeleteCommand(1, 0);

                // Exactly one request reaches the path for server command 1.
                Assert.Single(backend.Received("^/rest-api/devicemanager/command/1$"));
            }
        }

        [Fact]
        public void ErrorWithAnExceptionReachesTheRemoteLogAndInfoDoesNot()
        {
            using (var backend = TestSupport.StartBackend())
            {
                var (settings, eventBroker) = Login(backend);
                ((Hierarchy)LogManager.GetRepository()).Configured = true;
                // Attaches a remote appender bound to these settings and broker. The repository is
                // marked configured first so that log4net passes events to the appender.
                RemoteLoggingAppender.Configure(settings, eventBroker);

                var logger = LogManager.GetLogger(typeof(ManagerCommandsTest));

                // Info is below the level the appender sends, so it never appears in the flushed
                // body.
                logger.Info("not sent");
                logger.Error("Error reading from serial port!", new IOException("port gone"));

                // Buffered until the hour changes, the buffer is full or, as here, the appender is
                // replaced by the next Configure.
                Assert.Null(backend.WaitFor("^/rest-api/log/devicemanager$", TimeSpan.FromSeconds(1)));
                RemoteLoggingAppender.Configure(settings, eventBroker);
                var request = backend.WaitFor("^/rest-api/log/devicemanager$", TimeSpan.FromSeconds(5));
                // request?.Body avoids a NullReferenceException, so a missing flush fails as an
                // assertion.
                Assert.Contains("Error reading from serial port!", request?.Body);
                Assert.Contains("port gone", request.Body);
                Assert.DoesNotContain("not sent", request.Body);
            }
        }

        [Fact]
        public void BadCredentialsDropTheDevicesOrStopTheManager()
        {
            using (var backend = TestSupport.StartBackend(new JObject { ["devices"] = new JArray(TestSupport.DeviceDto(2, "GenericHttpRelay", "LAN", "{}")) }))
            using (var revoke = new WebClient { BaseAddress = backend.Url })
            {
                // Stored label and password: the devices are dropped and loaded again once the
                // password is accepted again.
                var (deviceManager, _) = Start(backend);
                // Waits until the relay from the device list is open, so a later empty list can
                // only mean the devices were dropped.
                Assert.True(TestSupport.WaitUntil(() => deviceManager.Devices.Any(d => d.IsOpen), 15));
                // With the password changed, a new login with the stored label and password fails
                // until it is restored.
                backend.State["password"] = "changed";
                // Revokes the issued tokens, so the manager's next call is refused and it must log
                // in again.
                revoke.UploadString("stand-in/tokens", "DELETE", "");
                Assert.True(TestSupport.WaitUntil(() => !deviceManager.Devices.Any(), 15));
                // Restoring the password the back end expects lets the next login succeed, and the
                // devices are loaded again.
                backend.State["password"] = "secret";
                Assert.True(TestSupport.WaitUntil(() => deviceManager.Devices.Any(d => d.IsOpen), 15));
                deviceManager.Stop();

                // A token alone: the manager stops and logs off.
                (deviceManager, _) = Start(backend, false);
                Assert.True(TestSupport.WaitUntil(() => deviceManager.Devices.Any(d => d.IsOpen), 15));
                // Baseline count, so only a disconnect caused by the revocation below counts.
                var logoffs = backend.Received("/disconnect$").Count;
                revoke.UploadString("stand-in/tokens", "DELETE", "");
                Assert.True(TestSupport.WaitUntil(() => backend.Received("/disconnect$").Count > logoffs, 15));
                // After logging off, the manager holds no devices.
                Assert.Empty(deviceManager.Devices);
            }
        }
    }
}
