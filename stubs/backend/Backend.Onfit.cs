// Stand-in answers for the Onfit access unit (Onfit.AccessUnit), from State["members"]
// ([{"name","cardNumber","customerNumber","email","benefitId"}, ...]), State["timeProfiles"]
// ([{"name","benefitId","availabilities":[{"dayOfWeek","startTime","endTime"}]}, ...]) and
// State["acceptedCards"]:
// GET /rest-api/device/onfit/sync?deviceId=N&version=V answers the members whose card is accepted
// and the time profiles of their benefits; POST /rest-api/device/onfit/identification answers 200
// for an accepted card and 403 with an error for any other (the unit takes any 200 as granted).
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend
    {
        private static readonly bool registeredOnfit = Register(AnswerOnfit);

        private static int? AnswerOnfit(Backend backend, Request request, string path, out string reply)
        {
            reply = null;
            if (path == "/rest-api/device/onfit/sync" && request.Method == "GET")
            {
                if (!Regex.IsMatch(request.Query ?? "", @"[?&]deviceId=\d+") || !Regex.IsMatch(request.Query, @"[?&]version=\d+"))
                    return 400;
                lock (backend.sync)
                {
                    var accepted = backend.Array("acceptedCards").Select(c => (string)c).ToList();
                    var users = backend.Array("members").Where(m => accepted.Contains((string)m["cardNumber"])).ToList();
                    var benefits = users.Select(u => (long?)u["benefitId"]).ToList();
                    var profiles = backend.Array("timeProfiles").Where(p => benefits.Contains((long?)p["benefitId"]));
                    reply = new JObject { ["users"] = new JArray(users), ["timeProfiles"] = new JArray(profiles) }.ToString();
                }
                return 200;
            }
            if (path == "/rest-api/device/onfit/identification")
            {
                var card = (string)JObject.Parse(request.Body)["cardInformation"];
                lock (backend.sync)
                {
                    if (backend.Array("acceptedCards").Any(c => (string)c == card))
                    {
                        reply = "{}";
                        return 200;
                    }
                }
                reply = "[{\"errorCode\":\"errormessage.device.invalid.card.number\",\"args\":[]}]";
                return 403;
            }
            return null;
        }
    }
}
