// Stand-in answers for the vending machines: Franke Spectra (franke/*), AUG AMI (ami/*) and the
// WMF e-Protokoll machines, WMF and Grapos (wmf/*), from State["acceptedCards"], State["products"]
// ({"<productId>": {"name","variant","price"}}, ids without leading zeros) and State["credits"]
// ({"<card>": amount}):
// .../identification answers whether the card is accepted, with its credit;
// .../selection authorises an accepted card for a known product whose price (times "count") the
// credit covers, with the price and the credit;
// .../usage debits that price from the credit and records the sale in State["usages"]; a sale that
// would not be authorised is refused with 403 and an error.
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend
    {
        private static readonly bool registeredVending = Register(AnswerVending);

        private static int? AnswerVending(Backend backend, Request request, string path, out string reply)
        {
            reply = null;
            var match = Regex.Match(path, "^/rest-api/device/(franke|ami|wmf)/(identification|selection|usage)$");
            if (!match.Success)
                return null;

            var body = JObject.Parse(request.Body);
            var card = (string)body["cardInformation"];
            var productId = ((string)body["productId"] ?? "").TrimStart('0');
            var count = (int?)body["count"] ?? 1;

            lock (backend.sync)
            {
                var accepted = card != null && backend.Array("acceptedCards").Any(c => (string)c == card);
                var credits = (JObject)(backend.State["credits"] ?? (backend.State["credits"] = new JObject()));
                var credit = (decimal?)credits[card ?? ""] ?? 0m;
                var product = backend.State["products"]?[productId];
                var price = (decimal?)product?["price"] * count;

                if (match.Groups[2].Value == "identification")
                {
                    reply = new JObject { ["isAuthorized"] = accepted, ["availableCash"] = credit, ["text"] = accepted ? "Welcome" : "Access denied" }.ToString();
                    return 200;
                }

                var authorized = accepted && product != null && credit >= (price ?? 0m);
                if (match.Groups[2].Value == "selection")
                {
                    reply = new JObject
                    {
                        ["isAuthorized"] = authorized, ["availableCash"] = credit, ["price"] = price,
                        ["productName"] = product?["name"], ["productVariantName"] = product?["variant"]
                    }.ToString();
                    return 200;
                }

                if (!authorized)
                {
                    reply = "[{\"errorCode\":\"errormessage.device.sale.insufficient.consumption.credit\",\"args\":[]}]";
                    return 403;
                }
                credits[card] = credit - (price ?? 0m);
                backend.Array("usages").Add(new JObject { ["family"] = match.Groups[1].Value, ["deviceId"] = body["deviceId"], ["card"] = card, ["productId"] = productId, ["count"] = count, ["price"] = price });
                reply = "{}";
                return 200;
            }
        }
    }
}
