// Stand-in answers for the LORRIVEX Relaxx locker server device (LORRIVEX.Relaxx), from
// State["relaxxAuthorizations"] ([{"recordId","firstName","lastName","cardNumber","customerNumber",
// "comment"}, ...], one entry a card) and State["lockerCards"] ([{"recordId","cardNumber"}, ...]):
// POST /rest-api/device/lorrivex/relaxx/identification answers every authorization of the member
// whose card it names (none for an unknown card); GET /rest-api/device/lorrivex/relaxx/lockercards
// answers the locker cards.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend
    {
        private static readonly bool registeredRelaxx = Register(AnswerRelaxx);

        private static int? AnswerRelaxx(Backend backend, Request request, string path, out string reply)
        {
            reply = null;
            if (path == "/rest-api/device/lorrivex/relaxx/identification")
            {
                var card = (string)JObject.Parse(request.Body)["cardInformation"];
                lock (backend.sync)
                {
                    var authorizations = backend.Array("relaxxAuthorizations");
                    var member = (string)authorizations.FirstOrDefault(a => (string)a["cardNumber"] == card)?["customerNumber"];
                    reply = new JObject { ["authorizations"] = new JArray(authorizations.Where(a => member != null && (string)a["customerNumber"] == member)) }.ToString();
                }
                return 200;
            }
            if (path == "/rest-api/device/lorrivex/relaxx/lockercards" && request.Method == "GET")
            {
                lock (backend.sync)
                    reply = backend.Array("lockerCards").ToString();
                return 200;
            }
            return null;
        }
    }
}
