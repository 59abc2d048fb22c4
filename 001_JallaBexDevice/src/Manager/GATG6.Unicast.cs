/*
 * Performs one blocking UDP request and reply. The request is ASCII text sent to port 8216 of an
 * IPv4 address, which the constructor resolves once, and the reply is read as a single datagram on
 * local port 8217. Each SendAndReceive call creates, binds and disposes its own socket under a
 * static lock. A receive timeout, a socket error or an empty reply becomes an exception instead of
 * a returned string.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

using log4net;

using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    partial class LORRIVEX
    {
        partial class G6
        {
            public class Unicast
            {
                private static readonly log4net.ILog logger = log4net.LogFactory.GetLogger(typeof (Unicast));
                private static readonly Encoding encoding = Encoding.ASCII;
                /// <summary>
                /// Static, so calls from every instance are serialized. Each call binds the same
                /// fixed local port 8217, so overlapping calls would contend for it.
                /// </summary>
                private static readonly object lockSocket = new object();

                private readonly EndPoint remoteEndpoint;
                private readonly EndPoint localEndpoint;

                private readonly int receiveTimeout;
                private readonly int sendTimeout;

                public Unicast(string address, int receiveTimeout, int sendTimeout)
                {
                    // Listens on all local interfaces, so a reply addressed to port 8217 on any
                    // local IPv4 address reaches the socket.
                    localEndpoint = new IPEndPoint(IPAddress.Any, 8217);
                    remoteEndpoint = new IPEndPoint(NetworkUtils.Resolve(address, AddressFamily.InterNetwork), 8216);

                    this.receiveTimeout = receiveTimeout;
                    this.sendTimeout = sendTimeout;
                }

                public string SendAndReceive(string request)
                {
                    lock (lockSocket)
                    {
                        using (Socket socket = CreateSocket(localEndpoint, receiveTimeout, sendTimeout))
                        {
                            if (logger.IsVerboseEnabled())
                                logger.Verbose(">> " + request);

                            socket.SendTo(encoding.GetBytes(request), remoteEndpoint);

                            SocketError socketError;

                            byte[] data = new byte[1024];
                            // Reads one datagram into at most 1024 bytes. This overload reports
                            // failures through socketError instead of throwing a SocketException,
                            // which is why the codes are checked right after it.
                            int length = socket.Receive(data, 0, data.Length, SocketFlags.None, out socketError);
                            if (socketError == SocketError.TimedOut)
                                throw new TimeoutException();
                            if (socketError != SocketError.Success)
                                throw new InvalidOperationException(string.Format("Error occurred while receiving data! (code={0})", (int)socketError));

                            // A zero-length datagram counts as a failure, so callers never receive
                            // an empty string.
                            if (length == 0)
                                throw new InvalidOperationException("No data received!");

                            string result = encoding.GetString(data, 0, length);

                            if (logger.IsVerboseEnabled())
                                logger.Verbose("<< " + result);

                            return result;
                        }
                    }
                }

                private static Socket CreateSocket(EndPoint localEndpoint, int receiveTimeout, int sendTimeout)
                {
                    // Timeouts are in milliseconds. A value of 0 or -1 makes Send and Receive wait
                    // without limit.
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                        {
                            ReceiveTimeout = receiveTimeout,
                            SendTimeout = sendTimeout
                        };

                    // Binding before SendTo fixes the source port at 8217, the port the reply is
                    // then read from. Without it, the send would pick an ephemeral port.
                    socket.Bind(localEndpoint);

                    return socket;
                }
            }
        }
    }
}
