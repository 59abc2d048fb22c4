// Stand-in answers for the LORRIVEX DirectConnect terminals (Time, TimeAxx, Vending, Vending Trugge,
// Writer/NetWriter, FL master key), from State["benefits"] ([{"deviceId","baseSeconds","basePrice",
// "intervals","intervalSeconds","intervalPrice"}, ...], the time rate of a device), State["prices"]
// ([{"productId","price"}, ...], a vending product's price by its product id or Trugge product key),
// State["balances"] ({"card": credit}) and acceptedCards:
// - GET  /time/price, /timeaxx/price ?deviceId=N: the device's rate (404 for a device without one);
// - POST /time/selection: isAuthorized for an accepted card, and the price of the asked duration
//   (base price for the base time, each started interval after it at the interval price);
// - POST /vending/identification, /vending/selection, /vending/trugge/identification: the card's
//   credit, the product's price, authorized when the card is accepted and its credit covers the price;
// - POST /time/usage, /vending/usage, /vending/trugge/usage: the price is taken off the card's credit;
//   /vending/revalue adds the amount once per transaction id;
// - POST /writer/identification: 200 for an accepted card, else 403 with the error list;
// - POST /funline/masterkey: keeps the reported site key in State["masterKeys"] by device id.
// Every booking is recorded in State["bookings"].
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public partial class Backend
    {
        private const string Lorrivex = "/rest-api/device/lorrivex/";

        private static readonly bool registeredLorrivex = Register(AnswerLorrivex);

        private static int? AnswerLorrivex(Backend backend, Request request, string path, out string reply)
        {
            reply = null;
            if (!path.StartsWith(Lorrivex) || path.StartsWith(Lorrivex + "relaxx/") || path.StartsWith(Lorrivex + "access/"))
                return null;
            var job = path.Substring(Lorrivex.Length);

            lock (backend.sync)
            {
                if (request.Method == "GET")
                {
                    var deviceId = Regex.Match(request.Query ?? "", @"[?&]deviceId=(\d+)").Groups[1].Value;
                    var rate = backend.Array("benefits").FirstOrDefault(b => (string)b["deviceId"] == deviceId);
                    if (rate == null || (job != "time/price" && job != "timeaxx/price"))
                        return 404;
                    reply = (job == "time/price"
                        ? new JObject { ["baseCount"] = rate["baseSeconds"], ["baseAmount"] = rate["basePrice"], ["intervals"] = rate["intervals"], ["intervalCount"] = rate["intervalSeconds"], ["intervalAmount"] = rate["intervalPrice"] }
                        : new JObject { ["duration"] = rate["baseSeconds"], ["price"] = rate["basePrice"] }).ToString();
                    return 200;
                }

                var body = JObject.Parse(request.Body);
                var card = (string)body["cardInformation"];
                var accepted = backend.Array("acceptedCards").Any(c => (string)c == card);
                var balances = (JObject)(backend.State["balances"] ?? (backend.State["balances"] = new JObject()));
                var credit = (decimal?)balances[card ?? ""] ?? 0m;
                var price = job.StartsWith("time/") ? backend.TimePrice((string)body["deviceId"], (int?)body["duration"] ?? 0)
                    : (decimal?)backend.Array("prices").FirstOrDefault(p => (string)p["productId"] == (string)(body["productId"] ?? body["productKey"]))?["price"];

                switch (job)
                {
                    case "time/selection":
                        reply = new JObject { ["isAuthorized"] = accepted, ["price"] = price }.ToString();
                        return 200;
                    case "vending/identification":
                        reply = new JObject { ["isAuthorized"] = accepted, ["availableCash"] = credit }.ToString();
                        return 200;
                    case "vending/selection":
                    case "vending/trugge/identification":
                        var allowed = accepted && price.HasValue && credit >= price.Value;
                        reply = new JObject { ["isAuthorized"] = allowed, ["availableCash"] = credit, ["price"] = price,
                            ["text"] = allowed ? $"{price:0.00}" : accepted ? "Insufficient credit" : "Access denied" }.ToString();
                        return 200;
                    case "time/usage":
                    case "vending/usage":
                    case "vending/trugge/usage":
                    case "vending/revalue":
                        var amount = job == "vending/revalue" ? (decimal)body["amount"] : -(price ?? 0m);
                        var bookings = backend.Array("bookings");
                        if (job == "vending/revalue" && bookings.Any(b => (string)b["transactionId"] == (string)body["transactionId"]))
                            return 200;
                        if (balances[card] != null)
                            balances[card] = credit + amount;
                        body["job"] = job;
                        body["amount"] = amount;
                        bookings.Add(body);
                        return 200;
                    case "writer/identification":
                        if (accepted)
                            return 200;
                        reply = "[{\"errorCode\":\"errormessage.device.invalid.card.number\",\"args\":[]}]";
                        return 403;
                    case "funline/masterkey":
                        ((JObject)(backend.State["masterKeys"] ?? (backend.State["masterKeys"] = new JObject())))[(string)body["deviceId"]] = body["siteKey"];
                        return 200;
                }
            }
            return null;
        }

        /// <summary>
        /// The price of a duration at a device's rate: the base price covers the base time, each
        /// started interval after it costs the interval price, up to the rate's number of intervals.
        /// </summary>
        private decimal? TimePrice(string deviceId, int seconds)
        {
            var rate = Array("benefits").FirstOrDefault(b => (string)b["deviceId"] == deviceId);
            if (rate == null)
                return null;
            var intervals = Math.Max(0, (int)Math.Ceiling((seconds - (double)rate["baseSeconds"]) / (double)rate["intervalSeconds"]));
            return (decimal)rate["basePrice"] + Math.Min(intervals, (int)rate["intervals"]) * (decimal)rate["intervalPrice"];
        }
    }
}
