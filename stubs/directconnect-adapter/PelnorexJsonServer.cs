// Server side of the Pelnorex JSON protocol, shared by the DirectConnect adapter and the Relaxx
// locker server stand-ins: JSON objects back to back over TCP on loopback, each named by its
// "Caption". A request carries "Id"; its answer carries "RequestId" and "RequestStatus". The first
// request of a session must be an AuthenticationRequest with the server's password. Every message
// received is recorded; messages the server pushes can wait for the client's answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public abstract class PelnorexJsonServer : IDisposable
    {
        private static readonly Encoding encoding = new UTF8Encoding(false);

        private readonly TcpListener listener;
        private readonly List<Socket> sessions = new List<Socket>();
        protected readonly object sync = new object();

        protected PelnorexJsonServer(int port, string password)
        {
            Password = password;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public string Password { get; }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public TextWriter Log { get; set; }

        /// <summary>
        /// Every message received, in order.
        /// </summary>
        public List<JObject> Received { get; } = new List<JObject>();

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = GetType().Name }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            lock (sync)
                sessions.ForEach(session => session.Close());
        }

        /// <summary>
        /// Waits until a received message matches, or gives null after the timeout.
        /// </summary>
        public JObject WaitFor(Func<JObject, bool> match, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            lock (sync)
            {
                while (true)
                {
                    var message = Received.FirstOrDefault(match);
                    var left = end - DateTime.UtcNow;
                    if (message != null || left <= TimeSpan.Zero)
                        return message;
                    Monitor.Wait(sync, left);
                }
            }
        }

        /// <summary>
        /// Sends a message to every authenticated session. A server request (it gets an "Id") waits
        /// for the client's answer and returns it, or null after the timeout.
        /// </summary>
        public JObject Push(string caption, JObject message, bool isRequest, TimeSpan timeout)
        {
            message["Caption"] = caption;
            if (isRequest)
                message["Id"] = Guid.NewGuid();
            Socket[] targets;
            lock (sync)
                targets = sessions.ToArray();
            foreach (var session in targets)
                Send(session, message);

            return isRequest ? WaitFor(m => (string)m["RequestId"] == (string)message["Id"], timeout) : null;
        }

        /// <summary>
        /// The answer to a request other than the authentication; null sends nothing.
        /// </summary>
        protected abstract JObject Answer(JObject request);

        protected static JObject Reply(JObject request, bool successful = true, string text = null)
        {
            var caption = Regex.Replace((string)request["Caption"] ?? "", @"Request(\d*)$", "Response$1");
            return new JObject
            {
                ["Caption"] = caption,
                ["RequestId"] = request["Id"],
                ["RequestStatus"] = new JObject { ["Successful"] = successful, ["ResultText"] = text }
            };
        }

        private void Accept()
        {
            while (true)
            {
                Socket session;
                try
                {
                    session = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }
                Log?.WriteLine("{0:HH:mm:ss.fff} client connected", DateTime.Now);
                new Thread(() => Serve(session)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Socket session)
        {
            var buffer = new byte[8192];
            var pending = new List<byte>();
            var authenticated = false;
            try
            {
                int count;
                while ((count = session.Receive(buffer)) > 0)
                {
                    pending.AddRange(buffer.Take(count));
                    int length;
                    while ((length = ObjectLength(pending)) > 0)
                    {
                        var message = JObject.Parse(encoding.GetString(pending.GetRange(0, length).ToArray()));
                        pending.RemoveRange(0, length);
                        Log?.WriteLine("{0:HH:mm:ss.fff} << {1}", DateTime.Now, message.ToString(Formatting.None));
                        lock (sync)
                        {
                            Received.Add(message);
                            Monitor.PulseAll(sync);
                        }
                        if (message["RequestId"] != null)
                            continue;

                        JObject reply;
                        if ((string)message["Caption"] == "AuthenticationRequest")
                        {
                            authenticated = (string)message["Parameters"]?["Password"] == Password;
                            reply = Reply(message);
                            reply["LoggedIn"] = authenticated;
                            if (authenticated)
                                lock (sync)
                                    sessions.Add(session);
                        }
                        else
                        {
                            reply = authenticated ? Answer(message) : Reply(message, false, "Not authenticated");
                        }
                        if (reply != null)
                            Send(session, reply);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
            lock (sync)
                sessions.Remove(session);
            session.Close();
            Log?.WriteLine("{0:HH:mm:ss.fff} client disconnected", DateTime.Now);
        }

        private void Send(Socket session, JObject message)
        {
            var json = message.ToString(Formatting.None);
            Log?.WriteLine("{0:HH:mm:ss.fff} >> {1}", DateTime.Now, json);
            lock (session)
                session.Send(encoding.GetBytes(json));
        }

        /// <summary>
        /// The byte count of the first complete JSON object, 0 while it is incomplete.
        /// </summary>
        private static int ObjectLength(List<byte> bytes)
        {
            int depth = 0;
            bool inString = false, escaped = false;
            for (int i = 0; i < bytes.Count; i++)
            {
                var c = (char)bytes[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return i + 1;
            }
            return 0;
        }

        /// <summary>
        /// Runs the control lines of a stand-in: from stdin, and from a TCP port (one line per
        /// connection, answered with one line) when controlPort is not 0.
        /// </summary>
        public static void RunControl(Func<string, string> execute, int controlPort)
        {
            if (controlPort != 0)
            {
                var control = new TcpListener(IPAddress.Loopback, controlPort);
                control.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        using (var client = control.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream, encoding);
                            var writer = new StreamWriter(stream, encoding) { AutoFlush = true };
                            writer.WriteLine(Execute(execute, reader.ReadLine()));
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            string line;
            while ((line = Console.ReadLine()) != null)
                Console.WriteLine(Execute(execute, line));
            Thread.Sleep(Timeout.Infinite);
        }

        private static string Execute(Func<string, string> execute, string line)
        {
            try
            {
                return string.IsNullOrWhiteSpace(line) ? "" : execute(line.Trim());
            }
            catch (Exception e)
            {
                return "error: " + e.Message;
            }
        }
    }
}
