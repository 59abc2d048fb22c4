// Stand-in for the JallaBex back end (the server that commands the device managers). It is not the
// real server: it keeps a small state that a run or a test sets (accepted credentials, device
// manager, device list, command queue, accepted card numbers), computes every answer from the
// request and that state, and records each request it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend : IDisposable
    {
        public class Request
        {
            public string Method;
            public string Path;
            public string Query;
            public string Body;
            public string Authorization;
            public string DeviceInformation;
            public int Status;
            /// <summary>
            /// A handler that answers other than JSON sets this and gives its reply in base64.
            /// </summary>
            public string ReplyType = "application/json";
            public override string ToString() => $"{Method} {Path}{Query} -> {Status} {Body}";
        }

        /// <summary>
        /// Answers of device families, each from its own file (Backend.*.cs), registered with
        /// Register; the first that returns a status answers the request.
        /// </summary>
        private delegate int? Handler(Backend backend, Request request, string path, out string reply);

        private static readonly List<Handler> handlers = new List<Handler>();

        private static bool Register(Handler handler)
        {
            handlers.Add(handler);
            return true;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> tokens = new HashSet<string>();
        internal readonly object sync = new object();
        private long nextCommandId = 1000;

        public Backend(int port, JObject state = null)
        {
            Port = port;
            State = state ?? new JObject();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}/";

        /// <summary>
        /// label, password, deviceManager, devices, commands, acceptedCards; changed by the run.
        /// </summary>
        public JObject State { get; }

        public List<Request> Requests { get; } = new List<Request>();

        /// <summary>
        /// How long a poll waits for a command before it answers with none.
        /// </summary>
        public TimeSpan PollWait { get; set; } = TimeSpan.FromSeconds(5);

        public TextWriter Log { get; set; }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "Backend" }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        public JObject Enqueue(JObject command)
        {
            lock (sync)
            {
                command["databaseId"] = command["databaseId"] ?? ++nextCommandId;
                command["createdDate"] = command["createdDate"] ?? DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
                command["optlock"] = command["optlock"] ?? 0;
                Array("commands").Add(command);
                Monitor.PulseAll(sync);
                return command;
            }
        }

        /// <summary>
        /// The requests received so far whose path matches the pattern.
        /// </summary>
        public List<Request> Received(string pathPattern)
        {
            lock (sync)
                return Requests.Where(r => Regex.IsMatch(r.Path, pathPattern)).ToList();
        }

        /// <summary>
        /// Waits until a request whose path matches the pattern has arrived.
        /// </summary>
        public Request WaitFor(string pathPattern, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            lock (sync)
            {
                while (true)
                {
                    var request = Requests.LastOrDefault(r => Regex.IsMatch(r.Path, pathPattern));
                    var left = end - DateTime.UtcNow;
                    if (request != null || left <= TimeSpan.Zero)
                        return request;
                    Monitor.Wait(sync, left);
                }
            }
        }

        internal JArray Array(string name)
        {
            return (JArray)(State[name] ?? (State[name] = new JArray()));
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = new Request
            {
                Method = context.Request.HttpMethod,
                Path = context.Request.Url.AbsolutePath,
                Query = context.Request.Url.Query,
                Body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(),
                Authorization = context.Request.Headers["Authorization"],
                DeviceInformation = context.Request.Headers["Device-Information"]
            };

            int status;
            string reply;
            try
            {
                status = Answer(request, context.Request, out reply);
            }
            catch (Exception e)
            {
                status = 500;
                reply = JsonConvert.SerializeObject(new { error = e.Message });
            }

            request.Status = status;
            lock (sync)
            {
                Requests.Add(request);
                Monitor.PulseAll(sync);
            }
            Log?.WriteLine("{0:HH:mm:ss.fff} {1} {2}{3} {4}{5} -> {6} {7}", DateTime.Now, request.Method, request.Path, request.Query,
                request.Path.StartsWith("/rest-api/") || request.Authorization == null ? "" : "(Authorization: " + request.Authorization + ") ", Shorten(request.Body), status, Shorten(reply));

            try
            {
                var bytes = request.ReplyType == "application/json" ? Encoding.UTF8.GetBytes(reply ?? "") : Convert.FromBase64String(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = request.ReplyType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        private int Answer(Request request, HttpListenerRequest http, out string reply)
        {
            reply = "";
            var path = request.Path.TrimEnd('/');

            if (path == "/oauth/token")
                return Token(request, out reply);

            if (path.StartsWith("/stand-in/"))
                return Control(request, path, out reply);

            // Anything outside the API (an HTTP relay, for example) is only recorded.
            if (!path.StartsWith("/rest-api/"))
                return 200;

            var authorization = http.Headers["Authorization"] ?? "";
            var token = authorization.Split(' ').Last();
            lock (sync)
            {
                if (!tokens.Contains(token))
                {
                    reply = JsonConvert.SerializeObject(new { error = "invalid_token", error_description = "Access token is not valid" });
                    return 401;
                }
            }

            Match match;
            if (path == "/rest-api/devicemanager/authenticated")
            {
                reply = (State["deviceManager"] ?? new JObject()).ToString(Formatting.None);
                return 200;
            }
            if ((match = Regex.Match(path, @"^/rest-api/devicemanager/(\d+)/poll$")).Success)
            {
                reply = Poll().ToString(Formatting.None);
                return 200;
            }
            if ((match = Regex.Match(path, @"^/rest-api/devicemanager/command/(\d+)$")).Success && request.Method == "DELETE")
            {
                lock (sync)
                {
                    var command = Array("commands").FirstOrDefault(c => (string)c["databaseId"] == match.Groups[1].Value);
                    command?.Remove();
                    return command != null ? 200 : 404;
                }
            }
            if (path == "/rest-api/device" && request.Method == "GET")
            {
                lock (sync)
                    reply = Array("devices").ToString(Formatting.None);
                return 200;
            }
            if ((match = Regex.Match(path, @"^/rest-api/device/(\d+)/status$")).Success)
            {
                var status = JObject.Parse(request.Body)["connectionStatus"];
                lock (sync)
                    ((JObject)(State["statuses"] ?? (State["statuses"] = new JObject())))[match.Groups[1].Value] = status;
                return 200;
            }
            foreach (var handler in handlers)
            {
                var answer = handler(this, request, path, out reply);
                if (answer.HasValue)
                    return answer.Value;
            }

            if (path.EndsWith("/identification"))
                return Identification(request, out reply);

            // Any other event, log, status or upload is accepted as it is.
            return 200;
        }

        private int Token(Request request, out string reply)
        {
            var form = request.Body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p.Length > 1 ? p[1] : ""));
            string clientId, secret;
            form.TryGetValue("client_id", out clientId);
            form.TryGetValue("client_secret", out secret);
            var label = clientId == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(clientId));

            if (label == null || label != (string)State["label"] || secret != (string)State["password"])
            {
                reply = JsonConvert.SerializeObject(new { error = "invalid_client", error_description = "Bad credentials" });
                return 400;
            }

            var token = Guid.NewGuid().ToString("N");
            lock (sync)
                tokens.Add(token);
            reply = JsonConvert.SerializeObject(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
            return 200;
        }

        /// <summary>
        /// Answers at once when commands are queued, else after PollWait or when one is queued.
        /// Each device's status is the one it last reported.
        /// </summary>
        private JObject Poll()
        {
            lock (sync)
            {
                var end = DateTime.UtcNow + PollWait;
                while (!Array("commands").Any() && DateTime.UtcNow < end)
                    Monitor.Wait(sync, end - DateTime.UtcNow);

                var statuses = (JObject)State["statuses"] ?? new JObject();
                var deviceStatus = new JArray(Array("devices").Select(d => new JObject
                {
                    ["deviceId"] = d["databaseId"],
                    ["active"] = true,
                    ["connectionStatus"] = statuses[(string)d["databaseId"]] ?? 1
                }));

                return new JObject { ["commands"] = new JArray(Array("commands")), ["deviceStatus"] = deviceStatus };
            }
        }

        /// <summary>
        /// A card or code in acceptedCards is authorised; any other is refused. A plain card
        /// reader is refused with an error, the terminals with isAuthorized false and a text.
        /// </summary>
        private int Identification(Request request, out string reply)
        {
            var body = JObject.Parse(request.Body);
            var card = (string)(body["cardInformation"] ?? body["cardNumber"] ?? body["cardUid"] ?? body["code"]);
            bool accepted;
            lock (sync)
                accepted = card != null && Array("acceptedCards").Any(c => (string)c == card);

            if (!accepted && request.Path == "/rest-api/device/cardreader/identification")
            {
                reply = "[{\"errorCode\":\"errormessage.device.invalid.card.number\",\"args\":[]}]";
                return 403;
            }

            reply = JsonConvert.SerializeObject(new { isAuthorized = accepted, text = accepted ? "Welcome" : "Access denied" });
            return 200;
        }

        /// <summary>
        /// The run's own controls: POST /stand-in/commands queues a command, PUT /stand-in/devices
        /// replaces the device list, PUT /stand-in/state/{name} sets any other part of the state,
        /// DELETE /stand-in/tokens revokes the issued tokens, GET /stand-in/requests lists what was
        /// received.
        /// </summary>
        private int Control(Request request, string path, out string reply)
        {
            reply = "";
            if (path == "/stand-in/tokens" && request.Method == "DELETE")
            {
                lock (sync)
                    tokens.Clear();
                return 200;
            }
            if (path == "/stand-in/commands" && request.Method == "POST")
            {
                reply = Enqueue(JObject.Parse(request.Body)).ToString(Formatting.None);
                return 200;
            }
            if (path == "/stand-in/devices" && request.Method == "PUT")
            {
                lock (sync)
                    State["devices"] = JArray.Parse(request.Body);
                return 200;
            }
            if (path.StartsWith("/stand-in/state/") && request.Method == "PUT")
            {
                lock (sync)
                    State[path.Substring("/stand-in/state/".Length)] = JToken.Parse(request.Body);
                return 200;
            }
            if (path == "/stand-in/requests")
            {
                lock (sync)
                    reply = JsonConvert.SerializeObject(Requests.Select(r => r.ToString()));
                return 200;
            }
            return 404;
        }

        private static string Shorten(string text)
        {
            return text == null || text.Length <= 400 ? text : text.Substring(0, 400) + "...";
        }
    }
}
