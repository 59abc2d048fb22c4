// Stand-in answers for the EREL relay board (EREL.cs): GET /rest-api/device/erel/count?deviceId=N
// answers the number of open benefit usages of that device, counted from State["benefitUsages"]
// ([{"deviceId":N,"closed":false}, ...]).
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend
    {
        private static readonly bool registeredErel = Register(AnswerErel);

        private static int? AnswerErel(Backend backend, Request request, string path, out string reply)
        {
            reply = null;
            if (path != "/rest-api/device/erel/count")
                return null;

            var match = Regex.Match(request.Query ?? "", @"[?&]deviceId=(\d+)");
            if (!match.Success)
                return 400;

            int count;
            lock (backend.sync)
                count = backend.Array("benefitUsages").Count(u => (string)u["deviceId"] == match.Groups[1].Value && (bool?)u["closed"] != true);
            reply = new JObject { ["value"] = count }.ToString();
            return 200;
        }
    }
}
