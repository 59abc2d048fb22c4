using System;
using System.Collections.Generic;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.Manager;
using JallaBex.Events;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JallaBex.Tests
{
    public class DeviceBaseTest
    {
        /// <summary>
        /// The smallest reader: the card number it is handed goes the way every reader's read goes.
        /// </summary>
        private class Reader : CardNumberDevice
        {
            public Reader(IDeviceManagerService service, ISettingsService settings, EventBroker eventBroker)
                : base(service, settings, eventBroker, new JallaBex.Device.IO.TcpClient("127.0.0.1", 1), 1, "reader", 3000) { }

            public bool Read(string number) => OnCardNumberDetected(number);

            protected override void Process() { }
        }

        [Fact]
        public void CardNumberGoesToTheIdentificationUrlAndTheDecisionComesBack()
        {
            using (var backend = TestSupport.StartBackend(JObject.Parse("{\"acceptedCards\":[\"12345678\"]}")))
            {
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var reader = new Reader(service, settings, eventBroker);

                Assert.True(reader.Read("12345678"));
                Assert.False(reader.Read("999"));

                var requests = backend.Received("^/rest-api/device/cardreader/identification$");
                Assert.Equal(2, requests.Count);
                Assert.Equal("12345678", (string)JObject.Parse(requests[0].Body)["cardInformation"]);
            }
        }

        [Fact]
        public void EmergencyModeDecidesAndQueuesItsActionsWhenTheBackEndIsUnreachable()
        {
            var settings = new MemorySettings();
            settings.Current.Id = 7;
            settings.Current.Domain = "http://127.0.0.1:" + TestSupport.FreePort() + "/";
            settings.Current.AccessToken = "token";
            settings.Current.TokenType = "Bearer";
            var eventBroker = TestSupport.CreateEventBroker();
            var service = new DeviceManagerService(settings, eventBroker);
            var action = new DeviceCommandEntranceActionDto { Source = DeviceEntranceActionSource.EntranceGranted, DeviceId = 2, Type = DeviceManagerCommandType.ActivateRelay, Parameters = new Dictionary<string, object>() };
            var reader = new Reader(service, settings, eventBroker) { EmergencyMode = EmergencyMode.Allow, EntranceActions = new List<DeviceEntranceActionDto> { action } };

            Assert.True(reader.Read("12345678"));

            reader.EmergencyMode = EmergencyMode.Deny;
            Assert.False(reader.Read("12345678"));

            var queued = service.PollAsync(System.Threading.CancellationToken.None).Result.Commands;
            var command = Assert.Single(queued);
            Assert.Equal(DeviceManagerCommandType.ActivateRelay, command.Type);
            Assert.Equal(2, command.DeviceId);
        }

        [Fact]
        public void ActivateRelayCommandCallsTheRelayUrlWithItsCredentials()
        {
            using (var backend = TestSupport.StartBackend())
            {
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var relay = new HttpRelayDevice(service, settings, eventBroker, 3, "door", 3000);
                var parameters = new Dictionary<string, object> { ["url"] = $"http://admin:s%40fe@127.0.0.1:{backend.Port}/relay/1?on=1" };

                Assert.True(new ActivateRelayCommand(relay, 1, 0, parameters).Execute());

                var request = Assert.Single(backend.Received("^/relay/1$"));
                Assert.Equal("GET", request.Method);
                Assert.Equal("Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("admin:s@fe")), request.Authorization);
            }
        }
    }
}
