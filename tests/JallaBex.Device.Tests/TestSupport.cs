using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.StandIn;
using JallaBex.Support;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.Messaging;
using Newtonsoft.Json.Linq;
using Xunit;
using TcpClient = JallaBex.Device.IO.TcpClient;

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
        /// Logs in to the back-end stand-in as "dm-1" and gives the settings, the event broker and
        /// the back-end service as the service joins them.
        /// </summary>
        public static (MemorySettings, EventBroker, DeviceManagerService) Login(string url)
        {
            var settings = new MemorySettings();
            var eventBroker = CreateEventBroker();
#pragma warning disable 618
            Assert.True(new AuthenticationService(settings, eventBroker).Login("dm-1", "secret", url).Result);
#pragma warning restore 618
            return (settings, eventBroker, new DeviceManagerService(settings, eventBroker));
        }

        /// <summary>
        /// The device manager as the service builds it, logged in to the back-end stand-in and with
        /// its identity loaded.
        /// </summary>
        public static DeviceManager CreateDeviceManager(string url)
        {
            var (settings, eventBroker, service) = Login(url);
            var deviceManager = new DeviceManager(settings, service, eventBroker, new NativeMessageBroker());
            Assert.True(deviceManager.UpdateIdentifier());
            return deviceManager;
        }

        /// <summary>
        /// The device manager as the service starts it: the factory builds the devices of the
        /// back-end stand-in's device list and opens them. Returns once all are open (or after 10 s).
        /// </summary>
        public static DeviceManager StartDeviceManager(Backend backend)
        {
            var deviceManager = CreateDeviceManager(backend.Url);
            deviceManager.Start();
            var count = ((JArray)backend.State["devices"]).Count;
            WaitUntil(() => { lock (deviceManager.Devices) return deviceManager.Devices.Count >= count && deviceManager.Devices.All(d => d.IsOpen); });
            return deviceManager;
        }

        /// <summary>
        /// The device manager's only device, read under the lock its threads take.
        /// </summary>
        public static T SingleDevice<T>(DeviceManager deviceManager)
        {
            lock (deviceManager.Devices) return (T)deviceManager.Devices.Single();
        }

        /// <summary>
        /// Mono does not implement ServiceController, so the monitor of the DirectConnect adapter's
        /// Windows service cannot be created (its constructor reads the service status): the shared
        /// client gets an inert one, which Connect then keeps.
        /// </summary>
        public static void GiveDirectConnectClientInertServiceMonitor()
        {
            typeof(LORRIVEX.DirectConnect.Client).GetField("serviceMonitor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(LORRIVEX.DirectConnect.Client.Instance, System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(JallaBex.Service.ServiceMonitor)));
        }

        /// <summary>
        /// One device of the back end's device list, as DeviceManager loads it.
        /// </summary>
        public static JObject DeviceDto(long id, string model, string connection, string configurations)
        {
            return JObject.Parse($"{{\"databaseId\":{id},\"name\":\"{model}\",\"model\":\"{model}\",\"connectionType\":\"{connection}\",\"language\":\"de\",\"country\":\"AT\",\"modifiedDate\":\"2026-12-01T10:00:00Z\",\"configurations\":{configurations}}}");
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

        /// <summary>
        /// The bodies of the requests whose path matches, once at least count have arrived (or after 5 s).
        /// </summary>
        public static JObject[] Bodies(Backend backend, string pathPattern, int count)
        {
            WaitUntil(() => backend.Received(pathPattern).Count >= count, 5);
            return backend.Received(pathPattern).Select(r => JObject.Parse(r.Body)).ToArray();
        }

        /// <summary>
        /// Whether the condition holds within the given seconds.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(50);
            return condition();
        }
    }
    /// <summary>
    /// A device's loopback peer: accepts the device's connection, answers each chunk the device
    /// writes (null: no answer) and then keeps the chunk, so the device has its reply when a test
    /// sees it.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ManualResetEvent accepted = new ManualResetEvent(false);
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();
        private readonly StringBuilder written = new StringBuilder();
        private Socket socket;

        public Peer(Func<string, string> answer)
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    socket = listener.AcceptSocket();
                    accepted.Set();
                    var buffer = new byte[1024];
                    int count;
                    while ((count = socket.Receive(buffer)) > 0)
                    {
                        var text = Latin1.GetString(buffer, 0, count);
                        var reply = answer(text);
                        if (reply != null)
                            socket.Send(Latin1.GetBytes(reply));
                        lock (written)
                            written.Append(text);
                        received.Add(text);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public static Peer OfBytes(Func<byte[], byte[]> answer) => new Peer(text =>
        {
            var reply = answer(Latin1.GetBytes(text));
            return reply == null ? null : Latin1.GetString(reply);
        });

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public TcpClient Client => new TcpClient("127.0.0.1", Port);

        public void Send(string text)
        {
            Assert.True(accepted.WaitOne(5000));
            socket.Send(Latin1.GetBytes(text));
        }

        /// <summary>
        /// The next chunk the device wrote, or null after five seconds.
        /// </summary>
        public string Next() => received.TryTake(out var text, 5000) ? text : null;

        /// <summary>
        /// What the device wrote next, up to and including the given end.
        /// </summary>
        public string Next(string end)
        {
            var text = "";
            while (!text.EndsWith(end) && received.TryTake(out var chunk, 5000))
                text += chunk;
            return text;
        }

        /// <summary>
        /// Whether the device writes this chunk (among others) within five seconds.
        /// </summary>
        public bool Saw(string chunk) => received.GetConsumingEnumerable(new CancellationTokenSource(5000).Token).Any(c => c == chunk);

        /// <summary>
        /// Whether all that the device wrote holds this text within five seconds.
        /// </summary>
        public bool Got(string text)
        {
            for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; Thread.Sleep(50))
                lock (written)
                    if (written.ToString().Contains(text))
                        return true;
            return false;
        }

        public bool Got(params byte[] bytes) => Got(Latin1.GetString(bytes));

        public void Dispose()
        {
            socket?.Close();
            listener.Stop();
        }
    }
}
