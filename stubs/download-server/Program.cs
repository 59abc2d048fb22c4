// Stand-in for the download server (ApplicationInfo.DownloadServer, download.jallabex.example)
// that the updater (013) reads its manifests and packages from: an HTTPS server that answers
// GET /<path> with the file <root>/<path> (the query string, e.g. ?tenant=, is logged and not
// used), 404 for anything else, and logs each request and answer.
// Usage: mono DownloadServer.exe <root> <certificate.pfx> [port, default 443] [address, default 127.0.0.1]
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace DownloadServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var root = Path.GetFullPath(args[0]);
            var certificate = new X509Certificate2(args[1], "");
            var port = args.Length > 2 ? int.Parse(args[2]) : 443;
            var address = IPAddress.Parse(args.Length > 3 ? args[3] : "127.0.0.1");

            var listener = new TcpListener(address, port);
            listener.Start();
            Log("listening on https://{0}:{1}/, serving {2} as {3}", address, port, root, certificate.Subject);

            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, root, certificate));
            }
        }

        static void Serve(TcpClient client, string root, X509Certificate2 certificate)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    var requestLine = reader.ReadLine() ?? "";
                    string header;
                    while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                        if (header.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase))
                            requestLine += " (" + header + ")";

                    var parts = requestLine.Split(' ');
                    var target = parts.Length > 1 ? parts[1] : "/";
                    var path = Uri.UnescapeDataString(target.Split('?')[0]).TrimStart('/');
                    var file = Path.GetFullPath(Path.Combine(root, path));

                    if (parts[0] == "GET" && file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file))
                    {
                        var body = File.ReadAllBytes(file);
                        Respond(ssl, "200 OK", file.EndsWith(".xml") ? "application/xml" : "application/octet-stream", body);
                        Log("{0} -> 200, {1} bytes", requestLine, body.Length);
                    }
                    else
                    {
                        Respond(ssl, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("not found"));
                        Log("{0} -> 404", requestLine);
                    }
                }
                catch (Exception e)
                {
                    Log("connection failed: {0}", e.Message);
                }
            }
        }

        static void Respond(Stream stream, string status, string contentType, byte[] body)
        {
            var head = string.Format("HTTP/1.1 {0}\r\nContent-Type: {1}\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n", status, contentType, body.Length);
            var bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        static void Log(string format, params object[] args)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss,fff") + " [download-server] " + string.Format(format, args));
        }
    }
}
