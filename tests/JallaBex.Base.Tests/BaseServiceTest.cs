/*
 * Tests BaseService's retry after a 401 and its handling of 404 error bodies against a local
 * HttpListener that plays back scripted replies. Settings gives the listener's base URL to the
 * service as Domain, and Service counts its Authenticate and HandleUnauthorized calls. Each test
 * then checks those counters and the request paths the listener recorded.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using JallaBex.API;
using log4net;
using JallaBex.Device.Manager;
using RestSharp;
using Xunit;

namespace JallaBex.Tests
{
    public class BaseServiceTest
    {
        private class Settings : ISettingsService
        {
            public string Domain;
            public Device.Manager.Settings Load() => new Device.Manager.Settings { Domain = Domain };
            public void Save(Device.Manager.Settings settings) { }
            public void SetCulture(string name) { }
        }

        private class Service : BaseService
        {
            public int Authentications;
            public int Unauthorized;

            public Service(ISettingsService settings) : base(LogFactory.CreateDefault(), settings) { }

            protected override bool HasAuthentication => false;
            protected override void Authenticate(IRestClient client) => Authentications++;
            protected override bool CanRetryAuthentication(IRestResponse response) => true;
            protected override bool CheckCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => true;
            protected override void HandleUnauthorized(IRestResponse response) => Unauthorized++;

            /// <summary>
            /// Gives null when Execute returns null, and the 404 test relies on that.
            /// </summary>
            public string Get(string resource) => Execute(CreateRequest(resource, Method.GET))?.Content;
        }

        /// <summary>
        /// Answers each request with the next (status, body) pair and records the paths.
        /// </summary>
        private static string Serve(List<string> paths, params (int status, string body)[] replies)
        {
            // Binding to port 0 lets the OS pick a free port, and the probe is stopped at once so
            // that HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers exactly replies.Length requests in order, recording each path, then stops
            // the listener. GetContext blocks until the next request arrives.
            Task.Run(() =>
            {
                foreach (var reply in replies)
                {
                    var context = listener.GetContext();
                    paths.Add(context.Request.Url.AbsolutePath);
                    context.Response.StatusCode = reply.status;
                    var bytes = Encoding.UTF8.GetBytes(reply.body);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                listener.Stop();
            });
            return $"http://127.0.0.1:{port}";
        }

        [Fact]
        public void RetriesOnceAfterUnauthorized()
        {
            var paths = new List<string>();
            // The first call gets a 401 and the retry gets a 200 with body ok, so the same path is
            // recorded twice.
            var service = new Service(new Settings { Domain = Serve(paths, (401, ""), (200, "ok")) });

            Assert.Equal("ok", service.Get("/rest-api/x"));
            Assert.Equal(new[] { "/rest-api/x", "/rest-api/x" }, paths);
            Assert.Equal(3, service.Authentications);
        }

        [Fact]
        public void TenantNotFoundRaisesTheUnauthorizedHandlerAndOtherNotFoundDoesNot()
        {
            var paths = new List<string>();
            // Both replies are 404s. Only the body with errorCode login.tenant.inactive is
            // expected to call HandleUnauthorized, and neither request returns content.
            var service = new Service(new Settings { Domain = Serve(paths, (404, "[{\"errorCode\":\"login.tenant.inactive\"}]"), (404, "[{\"errorCode\":\"other\"}]")) });

            Assert.Null(service.Get("/a"));
            Assert.Equal(1, service.Unauthorized);
            Assert.Null(service.Get("/b"));
            Assert.Equal(1, service.Unauthorized);
        }
    }
}
