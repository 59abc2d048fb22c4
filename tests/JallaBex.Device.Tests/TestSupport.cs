using System.Net;
using System.Net.Sockets;
using JallaBex.StandIn;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.Messaging;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JallaBex.Tests
{
    /// <summary>
    /// Settings kept in memory, as the service's settings service keeps them in User.config.
    /// </summary>
    public class MemorySettings : ISettingsService
    {
        public Settings Current = new Settings();

        public Settings Load() => new Settings
        {
            Id = Current.Id, Label = Current.Label, Password = Current.Password, Domain = Current.Domain,
            AccessToken = Current.AccessToken, TokenType = Current.TokenType, Culture = Current.Culture, QrcodeFormat = Current.QrcodeFormat
        };

        public void Save(Settings settings) => Current = settings;

        public void SetCulture(string name) => Current.Culture = name;
    }

    public static class TestSupport
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The event broker as the service joins it: the message broker publishes and subscribes
        /// in-process.
        /// </summary>
        public static EventBroker CreateEventBroker()
        {
            var messageBroker = new MessageBroker();
            return new EventBroker(messageBroker, callback => new LocalSubscriber(messageBroker, callback));
        }

        /// <summary>
        /// A started back-end stand-in that accepts the label "dm-1" with password "secret".
        /// </summary>
        public static Backend StartBackend(JObject state = null)
        {
            state = state ?? new JObject();
            state["label"] = state["label"] ?? "dm-1";
            state["password"] = state["password"] ?? "secret";
            state["deviceManager"] = state["deviceManager"] ?? JObject.Parse("{\"databaseId\":7,\"name\":\"Front desk\",\"label\":\"dm-1\",\"studioQrCodeFormat\":\"JSON\"}");
            var backend = new Backend(FreePort(), state) { PollWait = System.TimeSpan.FromMilliseconds(200) };
            backend.Start();
            return backend;
        }
    }
}
