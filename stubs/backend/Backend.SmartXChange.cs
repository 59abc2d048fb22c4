// Stand-in answers for the SimonsVoss SmartXChange device (SimonsVoss.SmartXChange), kept in
// State["smartxchange"] ({"<deviceId>": {"persons","individualPermissions","accessLog"}}) with
// State["acceptedCards"]:
// POST /rest-api/device/simonsvoss/smartxchange/upload (multipart: deviceId, individualPermissions,
// persons, accessLists) keeps the persons and permissions files and appends the access-log rows;
// GET /rest-api/device/simonsvoss/smartxchange/download?deviceId=N answers a zip of
// access_granted.csv and access_denied.csv: the header and the rows of the uploaded persons file,
// a row granted when one of its fields is an accepted card; before any upload it answers 400 with an
// error.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend
    {
        private static readonly bool registeredSmartXChange = Register(AnswerSmartXChange);

        private static int? AnswerSmartXChange(Backend backend, Request request, string path, out string reply)
        {
            reply = null;
            if (path == "/rest-api/device/simonsvoss/smartxchange/upload" && request.Method == "POST")
            {
                // The body's first line is the multipart boundary; each part names its field.
                var boundary = request.Body.Substring(0, request.Body.IndexOf("\r\n"));
                var parts = request.Body.Split(new[] { boundary }, StringSplitOptions.None)
                    .Select(part => Regex.Match(part, "name=\"([^\"]+)\"[^\r]*\r\n(?:[^\r]+\r\n)*\r\n(.*)\r\n$", RegexOptions.Singleline))
                    .Where(m => m.Success)
                    .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
                string deviceId;
                if (!parts.TryGetValue("deviceId", out deviceId) || !parts.ContainsKey("persons"))
                    return 400;
                lock (backend.sync)
                {
                    var all = (JObject)(backend.State["smartxchange"] ?? (backend.State["smartxchange"] = new JObject()));
                    var files = (JObject)(all[deviceId] ?? (all[deviceId] = new JObject { ["accessLog"] = new JArray() }));
                    files["persons"] = parts["persons"];
                    files["individualPermissions"] = parts["individualPermissions"];
                    foreach (var row in parts["accessLists"].Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
                        ((JArray)files["accessLog"]).Add(row);
                }
                reply = "{}";
                return 200;
            }
            if (path == "/rest-api/device/simonsvoss/smartxchange/download" && request.Method == "GET")
            {
                var deviceId = Regex.Match(request.Query ?? "", @"[?&]deviceId=(\d+)").Groups[1].Value;
                string[] rows;
                string[] accepted;
                lock (backend.sync)
                {
                    rows = ((string)backend.State["smartxchange"]?[deviceId]?["persons"])?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    accepted = backend.Array("acceptedCards").Select(c => (string)c).ToArray();
                }
                if (rows == null)
                {
                    reply = "[{\"errorCode\":\"errormessage.unknown.error\",\"args\":[]}]";
                    return 400;
                }

                var granted = rows.Skip(1).Where(row => row.Split(';').Any(accepted.Contains)).ToList();
                using (var stream = new MemoryStream())
                {
                    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                    {
                        foreach (var file in new[] { ("access_granted.csv", granted), ("access_denied.csv", rows.Skip(1).Except(granted).ToList()) })
                            using (var writer = new StreamWriter(zip.CreateEntry(file.Item1).Open(), Encoding.ASCII))
                                writer.Write(string.Join("\r\n", new[] { rows[0] }.Concat(file.Item2)) + "\r\n");
                    }
                    reply = Convert.ToBase64String(stream.ToArray());
                }
                request.ReplyType = "application/zip";
                return 200;
            }
            return null;
        }
    }
}
