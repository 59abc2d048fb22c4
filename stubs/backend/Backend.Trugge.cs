// Stand-in answers for the Trugge IQ beer tap (Trugge.IQ), from State["acceptedCards"] and
// State["truggeTaps"] ([{"tap":N,"price":P}, ...], the taps and the price of one filling quantity):
// POST /rest-api/device/trugge/iq/identification authorises an accepted card for every tap listed;
// POST /rest-api/device/trugge/iq/selection authorises an accepted card on a listed tap at the tap's
// price times the filling quantity. The usage report is accepted as it is.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend
    {
        private static readonly bool registeredTrugge = Register(AnswerTrugge);

        private static int? AnswerTrugge(Backend backend, Request request, string path, out string reply)
        {
            reply = null;
            if (path != "/rest-api/device/trugge/iq/identification" && path != "/rest-api/device/trugge/iq/selection")
                return null;

            var body = JObject.Parse(request.Body);
            lock (backend.sync)
            {
                var accepted = backend.Array("acceptedCards").Any(c => (string)c == (string)body["cardInformation"]);
                var taps = backend.Array("truggeTaps");
                if (path.EndsWith("/identification"))
                {
                    reply = new JObject
                    {
                        ["isAuthorized"] = accepted,
                        ["text"] = accepted ? "Cheers" : "Card not accepted",
                        ["allowedTaps"] = accepted ? new JArray(taps.Select(t => t["tap"])) : null
                    }.ToString();
                    return 200;
                }
                var tap = taps.FirstOrDefault(t => (int)t["tap"] == (int)body["drinkTap"]);
                reply = new JObject
                {
                    ["isAuthorized"] = accepted && tap != null,
                    ["price"] = tap == null ? 0m : (decimal)tap["price"] * (int)body["fillingQuantity"]
                }.ToString();
                return 200;
            }
        }
    }
}
