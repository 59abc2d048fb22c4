/*
 * Connects a TcpComClient to a loopback listener and checks a full round trip. Data the server
 * sends raises DataReceived and is handed out once by GetReceivedData, and data the client writes
 * reaches the server. Closing the server socket makes the client report Closed after Open, with no
 * other state in between.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LORRIVEX.Framework.Communication;
using LORRIVEX.Framework.Communication.Tcp;
using Xunit;

namespace LORRIVEX.Tests
{
    public class TcpComClientTest
    {
        [Fact]
        public void ClientSendsReceivesAndSeesClose()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var states = new List<ConnectionStateEnum>();
            var received = new AutoResetEvent(false);
            var closed = new ManualResetEvent(false);

            using (var client = new TcpComClient(new DnsEndPoint("localhost", port)))
            {
                client.DataReceived += (s, e) => received.Set();
                client.ConnectionStateChanged += (s, e) =>
                {
                    states.Add(e.ConnectionState);
                    if (e.ConnectionState == ConnectionStateEnum.Closed) closed.Set();
                };

                // The listener already queues connections, so Open can connect before AcceptSocket
                // is called.
                client.Open();
                using (Socket server = listener.AcceptSocket())
                {
                    server.Send(Encoding.ASCII.GetBytes("hello"));
                    Assert.True(received.WaitOne(5000));
                    Assert.Equal("hello", Encoding.ASCII.GetString(client.GetReceivedData()));
                    // Received bytes are handed out once, and a second read with nothing new
                    // returns null.
                    Assert.Null(client.GetReceivedData());

                    client.Write(Encoding.ASCII.GetBytes("ping"));
                    var buffer = new byte[16];
                    Assert.Equal("ping", Encoding.ASCII.GetString(buffer, 0, server.Receive(buffer)));
                    Assert.Equal("localhost:" + port, client.DisplayAddress);
                }

                // Leaving the using block closes the server socket, which the client must detect
                // by itself and report as Closed.
                Assert.True(closed.WaitOne(5000));
                Assert.Equal(new[] { ConnectionStateEnum.Open, ConnectionStateEnum.Closed }, states.ToArray());
            }
            listener.Stop();
        }
    }
}
