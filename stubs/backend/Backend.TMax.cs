// Stand-in answers for the T-Max manager (TMax.Manager), from State["customers"]
// ({"<customerId>": {"minutes": N}}, the session minutes a customer has left):
// PUT /rest-api/device/tmax/manager/status keeps the controllers' status in State["tmaxStatus"];
// POST /rest-api/device/tmax/manager/selection authorises a known customer whose minutes cover the
// asked duration (a product session needs only a known customer);
// POST /rest-api/device/tmax/manager/usage books a successful session's minutes off the customer,
// records every usage (with its errors) in State["sessions"] and answers the usage time.
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend
    {
        private static readonly bool registeredTMax = Register(AnswerTMax);

        private static int? AnswerTMax(Backend backend, Request request, string path, out string reply)
        {
            reply = null;
            if (!path.StartsWith("/rest-api/device/tmax/manager/"))
                return null;

            var body = JObject.Parse(request.Body);
            lock (backend.sync)
            {
                var customer = backend.State["customers"]?[(string)body["customerId"] ?? ""];
                var minutes = ((int?)body["duration"] ?? 0) / 60;
                switch (path.Substring("/rest-api/device/tmax/manager/".Length))
                {
                    case "status":
                        ((JObject)(backend.State["tmaxStatus"] ?? (backend.State["tmaxStatus"] = new JObject())))[(string)body["deviceId"]] = body["status"];
                        reply = "{}";
                        return 200;
                    case "selection":
                        reply = new JObject { ["isAuthorized"] = customer != null && (int)customer["minutes"] >= minutes }.ToString();
                        return 200;
                    case "usage":
                        if ((bool?)body["success"] == true && customer != null)
                            customer["minutes"] = (int)customer["minutes"] - minutes;
                        backend.Array("sessions").Add(body);
                        reply = new JObject { ["usageDateTime"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) }.ToString();
                        return 200;
                }
            }
            return 404;
        }
    }
}
