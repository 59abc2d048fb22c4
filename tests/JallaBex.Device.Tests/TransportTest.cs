/*
 * Exercises the device transport layer over loopback sockets: the raw TCP client's receive and
 * write path, a stale receive completion arriving after a reconnect, and the JSON client's
 * framing, authentication, RequestId matching and notifications. Each test listens on an OS-chosen
 * port, connects the client, accepts the peer socket and drives the peer side by hand. Every test
 * disconnects the client before it stops the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JallaBex.Tests
{
    public class TransportTest
    {
        [Fact]
        public void TcpClientReceivesWhatThePeerSendsAndWrites()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint to build
            // the client.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new JallaBex.Device.IO.TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            var received = new BlockingCollection<byte[]>();
            // The handler is attached before Connect, so it is already in place when the first
            // receive completes.
            client.DataReceived += (s, e) => received.Add(e.Data);

            client.Connect();
            using (var peer = listener.AcceptSocket())
            {
                peer.Send(new byte[] { 1, 2, 3 });
                // The 5000 ms TryTake bounds the wait, so a lost chunk fails the test rather than
                // hanging it.
                Assert.True(received.TryTake(out var data, 5000));
                Assert.Equal(new byte[] { 1, 2, 3 }, data);

                client.Write(new byte[] { 4, 5 });
                var buffer = new byte[2];
                // Without a timeout, Receive would block forever if the client never wrote.
                peer.ReceiveTimeout = 5000;
                Assert.Equal(2, peer.Receive(buffer));
                Assert.Equal(new byte[] { 4, 5 }, buffer);
            }
            client.Disconnect();
            listener.Stop();
        }

        /// <summary>
        /// Keeps the receive it posts, to hand it back after a reconnect as the runtime may.
        /// </summary>
        private sealed class ReconnectingClient : JallaBex.Device.IO.TcpClient
        {
            public ReconnectingClient(int port) : base("127.0.0.1", port) { }
            public IAsyncResult Posted { get; private set; }
            /// <summary>
            /// Records every receive the base class posts, so the one posted on the first
            /// connection can be replayed after a reconnect.
            /// </summary>
            protected override IAsyncResult BeginReceive() => Posted = base.BeginReceive();
            public void Complete(IAsyncResult result) => Socket_DataReceived(result);
        }

        [Fact]
        public void ReceiveOfTheClosedSocketDoesNotEndTheReconnectedOne()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new ReconnectingClient(((IPEndPoint)listener.LocalEndpoint).Port);
            var received = new BlockingCollection<byte[]>();
            client.DataReceived += (s, e) => received.Add(e.Data);

            client.Connect();
            // Closing the accepted socket ends the first connection while its posted receive is
            // still outstanding.
            listener.AcceptSocket().Close();
            var stale = client.Posted;
            client.Disconnect();
            client.Connect();
            using (var peer = listener.AcceptSocket())
            {
                // The stale completion is replayed after the second Connect; the client must stay
                // connected and still deliver the new peer's byte 7.
                client.Complete(stale);
                Assert.True(client.IsConnected);
                peer.Send(new byte[] { 7 });
                Assert.True(received.TryTake(out var data, 5000));
                Assert.Equal(new byte[] { 7 }, data);
            }
            client.Disconnect();
            listener.Stop();
        }

        private class TestClient : PelnorexJsonClient
        {
            [JsonContract("Test_PingRequest")]
            public class PingRequest : BaseClientRequest { }

            [JsonContract("Test_PingResponse")]
            public class PingResponse : BaseResponse
            {
                public string Echo { get { return GetParameter<string>("Echo"); } }
            }

            [JsonContract("Test_CardNotification")]
            public class CardNotification : BaseNotification
            {
                public string CardNumber { get { return GetParameter<string>("CardNumber"); } }
            }

            public TestClient(int port) : base("127.0.0.1", port, "pw") { }

            /// <summary>
            /// The keep-alive request is the test ping, so the peer thread answers it like any
            /// other non-authentication request.
            /// </summary>
            protected override BaseCommand CreateKeepAliveRequest() => new PingRequest();
        }

        /// <summary>
        /// The peer answers every request with its RequestId; before the ping answer it pushes a
        /// notification, both in one write, so the framing and the matching are both exercised.
        /// </summary>
        [Fact]
        public void PelnorexJsonClientMatchesResponsesByIdAndRaisesNotifications()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TestClient(((IPEndPoint)listener.LocalEndpoint).Port);
            var notifications = new BlockingCollection<BaseMessage>();
            client.MessageReceived += message => notifications.Add(message);
            client.Connect();

            var peer = listener.AcceptSocket();
            // Treats each read as exactly one JSON request, so a request split across reads or two
            // requests in one read would fail to parse.
            new Thread(() =>
            {
                var buffer = new byte[4096];
                int count;
                while ((count = peer.Receive(buffer)) > 0)
                {
                    var request = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count));
                    // Authentication is answered LoggedIn only for password "pw". Any other
                    // request gets a card notification and then its ping response in a single send
                    // with no separator, so the client must split adjacent JSON objects itself.
                    // The braces inside "{1234}" sit within a string and must not be taken as
                    // object boundaries.
                    var reply = (string)request["Caption"] == "AuthenticationRequest"
                        ? new JObject { ["Caption"] = "AuthenticationResponse", ["RequestId"] = request["Id"], ["LoggedIn"] = (string)request["Parameters"]["Password"] == "pw", ["RequestStatus"] = new JObject { ["Successful"] = true } }.ToString()
                        : "{\"Caption\":\"Test_CardNotification\",\"Parameters\":{\"CardNumber\":\"{1234}\"}}" +
                          new JObject { ["Caption"] = "Test_PingResponse", ["RequestId"] = request["Id"], ["Parameters"] = new JObject { ["Echo"] = "pong" }, ["Result"] = new JObject { ["Successful"] = true } }.ToString();
                    peer.Send(Encoding.UTF8.GetBytes(reply));
                }
            }) { IsBackground = true }.Start();

            client.Authenticate();
            Assert.True(client.IsAuthenticated);

            // Two pings are outstanding at once and the second is awaited first, so each response
            // has to be matched to its request by RequestId rather than by arrival order.
            var other = client.Send<TestClient.PingResponse>(new TestClient.PingRequest());
            var response = client.Send<TestClient.PingResponse>(new TestClient.PingRequest()).WaitForSuccess(5000);
            Assert.Equal("pong", response.Echo);
            Assert.Equal("pong", other.WaitForSuccess(5000).Echo);

            // The notification arrives unsolicited, with no request of its own, and is raised
            // through MessageReceived.
            Assert.True(notifications.TryTake(out var notification, 5000));
            Assert.Equal("{1234}", ((TestClient.CardNotification)notification).CardNumber);

            client.Disconnect();
            peer.Close();
            listener.Stop();
        }
    }
}
