/*
 * Three independent checks of updater parts. A published manifest is deserialized and compared
 * with installed versions, the remote support updater copies its new executable over the installed
 * one, and the remote logging service posts an error to a local HTTP listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using JallaBex.Updater.Model;
using Xunit;
using Version = JallaBex.Updater.Model.Version;

namespace JallaBex.Updater.Tests
{
    public class UpdaterJobsTest
    {
        [Fact]
        public void ManifestVersionIsReadAndComparedWithTheInstalledOne()
        {
            // One namespace for the whole manifest, as it is published.
            const string manifest = @"<Bundle xmlns=""http://schemas.devicemanager.com/updater""><Name>App</Name>
<Package><Name>App</Name><DownloadUrl>https://download.jallabex.example/App-Binaries-1.1.zip</DownloadUrl><Signature>AA==</Signature></Package>
<UpdateMode>Deferred</UpdateMode><Version><Major>1</Major><Minor>1</Minor></Version></Bundle>";

            // The manifest lists its elements in alphabetical order, which is the order
            // DataContractSerializer expects by default.
            var bundle = (Bundle)new DataContractSerializer(typeof(Bundle)).ReadObject(XmlReader.Create(new StringReader(manifest)));

            Assert.Equal("1.1", bundle.Version.ToString());
            Assert.Equal(UpdateMode.Deferred, bundle.UpdateMode);
            Assert.True(bundle.ShouldExecute(new Version(1, 0, 5, 0)));
            Assert.False(bundle.ShouldExecute(new Version(1, 1, 0, 0)));
        }

        [Fact]
        public void RemoteSupportUpdateReplacesTheInstalledTool()
        {
            var directory = Path.Combine(Path.GetTempPath(), "remote-support-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var update = Path.Combine(directory, "update.exe");
            var installed = Path.Combine(directory, "Remote.Support.exe");
            File.WriteAllText(update, "new");
            File.WriteAllText(installed, "old");

            new RemoteSupport.Updater(update, installed).Execute();

            Assert.Equal("new", File.ReadAllText(installed));
            Directory.Delete(directory, true);
        }

        [Fact]
        public void RemoteLogPostsTheEventToTheLogPathWithTheToken()
        {
            // HttpListener needs a fixed port, so a TcpListener bound to port 0 obtains a free one
            // and releases it for the HTTP listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Serves exactly one request and closes the response so the logging call can return.
            // It returns the method, path, Authorization header and body; the header indexer gives
            // no inferred tuple name, hence Item3.
            var request = Task.Run(() =>
            {
                var context = listener.GetContext();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.Close();
                return (context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], body);
            });

            // The query string is not part of AbsolutePath, and the token and scheme arrive as one
            // Authorization value, "Bearer secret".
            new JallaBex.API.RemoteLoggingService(new Uri($"http://127.0.0.1:{port}/rest-api/log/devicemanager?tenant=t"), "secret", "Bearer")
                .Error("Error updating application!", new InvalidOperationException("boom"));

            Assert.True(request.Wait(TimeSpan.FromSeconds(20)));
            listener.Close();
            Assert.Equal("POST", request.Result.HttpMethod);
            Assert.Equal("/rest-api/log/devicemanager", request.Result.AbsolutePath);
            Assert.Equal("Bearer secret", request.Result.Item3);
            Assert.Contains("\"level\":\"error\"", request.Result.body);
            Assert.Contains("Error updating application!", request.Result.body);
        }
    }
}
