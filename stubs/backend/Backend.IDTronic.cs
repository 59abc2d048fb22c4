// Stand-in answers for the IDTronic Info6000 solarium terminal (IDTronic.Info6000), from
// State["appliances"] ([{"deviceId":N,"id","name","baseDuration","basePrice","intervalCount",
// "intervalDuration","intervalPrice","purchasingType"}, ...]) and State["acceptedCards"]:
// GET /rest-api/device/idtronic/info/appliances?deviceId=N answers that device's appliances;
// POST /rest-api/device/idtronic/info/selection authorises an accepted card for a duration from the
// appliance's base duration up to its last interval, in whole intervals. The identification is
// answered by the common card decision.
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend
    {
        private static readonly bool registeredIDTronic = Register(AnswerIDTronic);

        private static int? AnswerIDTronic(Backend backend, Request request, string path, out string reply)
        {
            reply = null;
            if (path == "/rest-api/device/idtronic/info/appliances")
            {
                var match = Regex.Match(request.Query ?? "", @"[?&]deviceId=(\d+)");
                if (!match.Success)
                    return 400;
                lock (backend.sync)
                    reply = new JArray(backend.Array("appliances").Where(a => (string)a["deviceId"] == match.Groups[1].Value)).ToString();
                return 200;
            }
            if (path == "/rest-api/device/idtronic/info/selection")
            {
                var body = JObject.Parse(request.Body);
                lock (backend.sync)
                {
                    var accepted = backend.Array("acceptedCards").Any(c => (string)c == (string)body["cardInformation"]);
                    var appliance = backend.Array("appliances").FirstOrDefault(a => (string)a["deviceId"] == (string)body["deviceId"] && (int)a["id"] == (int)body["applianceId"]);
                    var extra = (int)body["duration"] - (int?)appliance?["baseDuration"];
                    var step = (int?)appliance?["intervalDuration"] ?? 0;
                    var fits = extra == 0 || extra > 0 && step > 0 && extra % step == 0 && extra / step <= (int)appliance["intervalCount"];
                    reply = new JObject
                    {
                        ["isAuthorized"] = accepted && fits,
                        ["text"] = !accepted ? "Card not accepted" : fits ? "Enjoy" : "Duration not offered"
                    }.ToString();
                }
                return 200;
            }
            return null;
        }
    }
}
