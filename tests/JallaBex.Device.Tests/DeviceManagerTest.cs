using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.Manager;
using JallaBex.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JallaBex.Tests
{
    public class DeviceManagerTest
    {
        [Fact]
        public void FactoryBuildsTheClassOfEachModel()
        {
            var rows = new[]
            {
                (TestSupport.DeviceDto(1, "HoneywellMS7120", "COM", "{\"COM-Port\":\"/dev/ttyNONE1\"}"), typeof(Honeywell.MS7120)),
                (TestSupport.DeviceDto(2, "Elatec", "LAN", "{\"IP\":\"127.0.0.1\",\"Port\":10001,\"Protocol\":\"Simple\"}"), typeof(Elatec.Simple)),
                (TestSupport.DeviceDto(3, "Elatec", "LAN", "{\"IP\":\"127.0.0.1\",\"Port\":10001}"), typeof(Elatec.Standard)),
                (TestSupport.DeviceDto(4, "GenericHttpRelay", "LAN", "{}"), typeof(HttpRelayDevice)),
                (TestSupport.DeviceDto(5, "GenericSerialRelay", "COM", "{\"COM-Port\":\"/dev/ttyNONE2\",\"Type\":\"RTS\"}"), typeof(SerialRelayDevice.RTS)),
                (TestSupport.DeviceDto(6, "RogerPRT64MF", "LAN", "{\"IP\":\"127.0.0.1\",\"Port\":10002}"), typeof(Roger.MF)),
                (TestSupport.DeviceDto(7, "RogerPRT64EM", "LAN", "{\"IP\":\"127.0.0.1\",\"Port\":10002}"), typeof(Roger.EM)),
                (TestSupport.DeviceDto(8, "LORRIVEXAccess", "LAN", "{\"IP\":\"127.0.0.1\"}"), typeof(LORRIVEX.DirectConnect.Access)),
                (TestSupport.DeviceDto(9, "LORRIVEXWriter5300", "COM", "{\"COM-Port\":\"COM9\"}"), typeof(LORRIVEX.DirectConnect.Writer)),
                (TestSupport.DeviceDto(10, "GigatekDT105", "COM", "{\"COM-Port\":\"/dev/ttyNONE3\"}"), typeof(Gigatek.DT105)),
                (TestSupport.DeviceDto(11, "LORRIVEXRelaxx", "LAN", "{\"IP\":\"127.0.0.1\"}"), typeof(LORRIVEX.Relaxx))
            };
            var state = new JObject { ["devices"] = new JArray(rows.Select(r => r.Item1)) };

            using (var backend = TestSupport.StartBackend(state))
            {
                var deviceManager = TestSupport.CreateDeviceManager(backend.Url);

                Assert.True(deviceManager.UpdateConfiguration());
                TestSupport.WaitUntil(() => deviceManager.Devices.Count == rows.Length);

                lock (deviceManager.Devices)
                {
                    foreach (var (dto, type) in rows)
                    {
                        var device = deviceManager.Devices.SingleOrDefault(d => d.Id == (long)dto["databaseId"]);
                        Assert.Equal(type, device?.GetType());
                    }
                }
                deviceManager.Stop();
            }
        }

        [Fact]
        public void CommandsReachTheirDevicesAndAreDeleted()
        {
            var state = new JObject { ["devices"] = new JArray(TestSupport.DeviceDto(3, "GenericHttpRelay", "LAN", "{}")) };

            using (var backend = TestSupport.StartBackend(state))
            {
                var deviceManager = TestSupport.CreateDeviceManager(backend.Url);
                deviceManager.Start();
                TestSupport.WaitUntil(() => deviceManager.Devices.Any(d => d.IsOpen));

                backend.Enqueue(JObject.Parse($"{{\"databaseId\":21,\"type\":{(int)DeviceManagerCommandType.ActivateRelay},\"fkDevice\":3,\"parameters\":{{\"url\":\"{backend.Url}relay/3\"}}}}"));
                backend.Enqueue(JObject.Parse($"{{\"databaseId\":22,\"type\":{(int)DeviceManagerCommandType.ActivateRelay},\"fkDevice\":98,\"parameters\":{{\"url\":\"{backend.Url}relay/98\"}}}}"));
                backend.Enqueue(JObject.Parse($"{{\"databaseId\":23,\"type\":{(int)DeviceManagerCommandType.ReadLockerInfo},\"fkDevice\":99,\"parameters\":{{\"cardNumber\":\"1\"}}}}"));
                backend.Enqueue(JObject.Parse($"{{\"databaseId\":24,\"type\":{(int)DeviceManagerCommandType.ReloadConfiguration},\"parameters\":{{}}}}"));

                Assert.NotNull(backend.WaitFor("^/rest-api/devicemanager/command/24$", TimeSpan.FromSeconds(10)));
                Assert.NotNull(backend.WaitFor("^/rest-api/devicemanager/command/22$", TimeSpan.FromSeconds(10)));
                deviceManager.Stop();

                // The relay was switched; a relay command for a missing device is dropped, any other
                // command for a missing device stays queued for a later poll.
                Assert.Single(backend.Received("^/relay/3$"));
                Assert.Single(backend.Received("^/rest-api/devicemanager/command/21$"));
                Assert.Empty(backend.Received("^/relay/98$"));
                Assert.Empty(backend.Received("^/rest-api/devicemanager/command/23$"));
                Assert.True(backend.Received("^/rest-api/device$").Count >= 2);
            }
        }
    }
}
