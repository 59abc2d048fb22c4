// Stand-in for the LORRIVEX Direct.Connect adapter, the local Windows service on 127.0.0.1:8238
// through which the device manager reaches the LORRIVEX terminals (Access, Time, TimeAxx, Vending,
// Writer, NetWriter). It is not the adapter: it keeps the devices the device manager adds (their
// add request, start/open state, configuration tree, the card on the reader, the signals and relay
// actions sent to them), answers each request from that state, and pushes what a terminal would
// send (a card read, a selection, a card detection) when a run or a test tells it to.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public class DirectConnectAdapter : PelnorexJsonServer
    {
        public const int DefaultPort = 8238;

        public DirectConnectAdapter(int port = DefaultPort, string password = "LORRIVEX", string version = "2.1.6")
            : base(port, password)
        {
            Version = version;
        }

        public string Version { get; }

        /// <summary>
        /// The "Site key" every added device starts its configuration with.
        /// </summary>
        public string SiteKey { get; set; } = "FFFFFFFFFFFF";

        public string ClientName { get; private set; }

        /// <summary>
        /// UniqueDeviceId -> { Add (the add request's parameters), Kind (FL, CR or NW), Started,
        /// Configuration, Properties (a writer's), Card { Number, LockerInfo, LockerSegments },
        /// Signals [], Bookings [], Relays }.
        /// </summary>
        public Dictionary<string, JObject> Devices { get; } = new Dictionary<string, JObject>();

        protected override JObject Answer(JObject request)
        {
            var caption = (string)request["Caption"];
            var parameters = (JObject)request["Parameters"] ?? new JObject();
            var reply = Reply(request);
            var result = new JObject();

            lock (sync)
            {
                var id = (string)request["UniqueDeviceId"];
                var prefix = caption.Split('_')[0];
                var name = caption.Substring(prefix.Length + 1);
                JObject device;
                Devices.TryGetValue(id ?? "", out device);

                if (prefix == "DC" && name.StartsWith("Add") && name.EndsWith("DeviceRequest"))
                {
                    Devices[id] = new JObject
                    {
                        ["Add"] = parameters,
                        ["Kind"] = name == "AddFunlineDeviceRequest" ? "FL" : name == "AddNetWriterDeviceRequest" ? "NW" : "CR",
                        ["Started"] = false,
                        ["Configuration"] = JObject.FromObject(new { Name = "Configuration", IsGroup = true, SubItems = new[] {
                            new { Name = "Reader", IsGroup = true, SubItems = new[] {
                                new { Name = "MIFARE", IsGroup = true, SubItems = new[] { new { Name = "Site key", IsGroup = false, Value = (string)parameters["masterKey"] ?? SiteKey } } } } } } }),
                        ["Signals"] = new JArray(),
                        ["Bookings"] = new JArray(),
                        ["Relays"] = 0
                    };
                    result["Result"] = true;
                }
                else if (caption == "DC_SetClientNameRequest")
                    ClientName = (string)parameters["name"];
                else if (caption == "DC_GetClientNameRequest")
                    result["Result"] = ClientName;
                else if (caption == "DC_GetAdapterVersionRequest")
                    result["Result"] = Version;
                else if (caption == "DC_KeepAliveRequest")
                {
                }
                else if (device == null)
                    return Reply(request, false, $"Unknown device '{id}'");
                else if (caption == "DC_QuickRemoveDeviceRequest" || caption == "DC_RemoveDeviceRequest")
                    Devices.Remove(id);
                else if (caption == "DC_GetDeviceConfigurationRequest")
                    result["Configuration"] = device["Configuration"];
                else if (caption == "DC_SetDeviceConfigurationRequest")
                {
                    var errors = new JArray();
                    Merge((JObject)device["Configuration"], (JObject)parameters["configuration"], "", errors);
                    result["IsSuccessfull"] = errors.Count == 0;
                    result["Errors"] = errors;
                }
                else if (name == "StartRequest" || name == "OpenDeviceRequest")
                {
                    // A terminal starts with the message set of its kind only.
                    device["Started"] = prefix == (string)device["Kind"];
                    result["Result"] = device["Started"];
                }
                else if (name == "StopRequest" || name == "CloseDeviceRequest")
                    device["Started"] = false;
                else if (!(bool)device["Started"])
                    return Reply(request, false, "Device not started");
                else if (caption == "CR_SetCardReaderPropertyRequest")
                    ((JObject)(device["Properties"] ?? (device["Properties"] = new JObject())))[(string)parameters["propertyName"]] = parameters["value"];
                else if (name == "ExecuteDirectAccessControlRequest")
                    device["Relays"] = (int)device["Relays"] + 1;
                else if (caption == "FL_GetBookingsRequest")
                {
                    // Each booking is handed out once, at most maxCount at a time.
                    var bookings = (JArray)device["Bookings"];
                    var count = Math.Min(bookings.Count, (int?)parameters["maxCount"] ?? bookings.Count);
                    reply["Parameters"] = new JArray(bookings.Take(count));
                    for (var i = 0; i < count; i++)
                        bookings.RemoveAt(0);
                    return reply;
                }
                else if (name.StartsWith("SetBeep") || name.StartsWith("SetGreenLED") || name.StartsWith("SetRedLED") || name.StartsWith("SetLED") || name == "SetOutputsRequest")
                    ((JArray)device["Signals"]).Add(new JObject { ["Caption"] = caption, ["Parameters"] = parameters });
                else if (name == "GetCardUniqueNumberRequest")
                    result["Result"] = device["Card"]?["Number"];
                else if (caption == "CR_GetLockerInfoRequest")
                {
                    if (device["Card"]?["LockerInfo"] == null)
                        return Reply(request, false, "No locker info on the card");
                    reply["Parameters"] = device["Card"]["LockerInfo"];
                    return reply;
                }
                else if (caption.StartsWith("CR_WriteLockerInfo"))
                {
                    if (device["Card"] == null)
                        return Reply(request, false, "No card on the reader");
                    var lockerInfo = (JObject)parameters["lockerInfo"];
                    lockerInfo["CardType"] = name.Substring("WriteLockerInfo".Length).Replace("Request", "");
                    device["Card"]["LockerInfo"] = lockerInfo;
                    result["Result"] = true;
                }
                else if (caption == "NW_ReadLockerInfoRequest")
                {
                    if (device["Card"] == null)
                        return Reply(request, false, "No card on the reader");
                    result["LockerSegments"] = device["Card"]["LockerSegments"] ?? new JArray();
                }
                else if (caption == "NW_WriteLockerInfoRequest")
                {
                    if (device["Card"] == null)
                        return Reply(request, false, "No card on the reader");
                    device["Card"]["LockerSegments"] = parameters["LockerSegments"];
                    result["Result"] = true;
                }
                else if (name == "GetDeviceInfoRequest")
                {
                    result["DeviceName"] = device["Add"]["deviceType"];
                    result["FirmwareVersion"] = Version;
                    result["BootloaderVersion"] = Version;
                    result["HardwareVersion"] = "1.0";
                    result["SerialNumber"] = id;
                }
                else
                    return Reply(request, false, $"Unknown request '{caption}'");
            }

            reply["Parameters"] = result;
            return reply;
        }

        /// <summary>
        /// Sets each value of the given tree in the device's tree by name, adding what is missing;
        /// an item that is neither a group nor has a value is refused as MissingValue.
        /// </summary>
        private static void Merge(JObject target, JObject source, string path, JArray errors)
        {
            path = path + (path.Length > 0 ? "." : "") + (string)source["Name"];
            if ((bool?)source["IsGroup"] != true)
            {
                if (source["Value"] == null || source["Value"].Type == JTokenType.Null)
                    errors.Add(new JObject { ["Path"] = path, ["ValidationErrorType"] = "MissingValue" });
                else
                    target["Value"] = source["Value"];
                return;
            }
            var items = (JArray)(target["SubItems"] ?? (target["SubItems"] = new JArray()));
            foreach (JObject item in (JArray)source["SubItems"] ?? new JArray())
            {
                var existing = items.OfType<JObject>().FirstOrDefault(i => (string)i["Name"] == (string)item["Name"]);
                if (existing == null)
                    items.Add(existing = new JObject { ["Name"] = item["Name"], ["IsGroup"] = item["IsGroup"] });
                Merge(existing, item, path, errors);
            }
        }

        /// <summary>
        /// The value at a dot path of a device's configuration ("Configuration.Reader.MIFARE.Site key").
        /// </summary>
        public string GetConfiguration(string deviceId, string path)
        {
            lock (sync)
            {
                JToken item = Devices[deviceId]["Configuration"];
                foreach (var name in path.Split('.').Skip(1))
                    item = item?["SubItems"]?.FirstOrDefault(i => (string)i["Name"] == name);
                return (string)item?["Value"];
            }
        }

        /// <summary>
        /// A card read at a FL terminal (Access, Time, TimeAxx, Vending): FL_CardIdentificationRequest
        /// with the card, and any other parameters (Duration, Price, ...); returns the device
        /// manager's FL_CardIdentificationResponse, or null when none came in time.
        /// </summary>
        public JObject CardRead(string deviceId, string cardNumber, string cardType = "Mifare", JArray cardData = null, JObject parameters = null, int timeoutMs = 10000)
        {
            parameters = parameters ?? new JObject();
            parameters["CardNumber"] = cardNumber;
            parameters["CardType"] = cardType;
            parameters["CardData"] = cardData ?? new JArray();
            return Push("FL_CardIdentificationRequest", new JObject { ["UniqueDeviceId"] = deviceId, ["Parameters"] = parameters }, true, TimeSpan.FromMilliseconds(timeoutMs));
        }

        /// <summary>
        /// A selection or another message of a terminal, under its own caption: a notification
        /// (FL_ActionStartedNotification) or a request whose answer is returned (FL_ProductVendingRequest,
        /// FL_EndOfVendRequest, FL_RevalueRequest).
        /// </summary>
        public JObject Send(string caption, string deviceId, JObject parameters, int timeoutMs = 10000)
        {
            var isRequest = caption.EndsWith("Request");
            return Push(caption, new JObject { ["UniqueDeviceId"] = deviceId, ["Parameters"] = parameters ?? new JObject() }, isRequest, TimeSpan.FromMilliseconds(timeoutMs));
        }

        /// <summary>
        /// A card laid on a writer (CR) or NetWriter (NW): it stays on the reader for the device
        /// manager's reads and writes, and the card detection is pushed with its number.
        /// </summary>
        public void Detect(string deviceId, string cardNumber, JObject lockerInfo = null, JArray lockerSegments = null)
        {
            string kind;
            lock (sync)
            {
                var device = Devices[deviceId];
                kind = (string)device["Kind"];
                device["Card"] = new JObject { ["Number"] = cardNumber, ["LockerInfo"] = lockerInfo, ["LockerSegments"] = lockerSegments };
            }
            var parameters = kind == "NW"
                ? new JObject { ["DataCarrierUID"] = cardNumber }
                : new JObject { ["CardUniqueNumber"] = cardNumber };
            Push(kind + "_CardDetectedNotification", new JObject { ["UniqueDeviceId"] = deviceId, ["Parameters"] = parameters }, false, TimeSpan.Zero);
        }

        /// <summary>
        /// A booking made at a vending terminal (BookingID, TimeStamp, CardUID, EventType, ...): kept
        /// for FL_GetBookingsRequest and announced with FL_BookingsAvailableNotification.
        /// </summary>
        public void Booking(string deviceId, JObject booking)
        {
            lock (sync)
                ((JArray)Devices[deviceId]["Bookings"]).Add(booking);
            Push("FL_BookingsAvailableNotification", new JObject { ["UniqueDeviceId"] = deviceId, ["Parameters"] = new JObject() }, false, TimeSpan.Zero);
        }

        /// <summary>
        /// Control lines: "devices", "card DEVICE NUMBER [TYPE [PARAMETERS-JSON]]", "send CAPTION
        /// DEVICE [PARAMETERS-JSON]", "detect DEVICE NUMBER [LOCKER-JSON]" (an object: a writer's
        /// locker info; an array: a NetWriter's locker segments), "booking DEVICE BOOKING-JSON",
        /// "config DEVICE PATH", "signals DEVICE".
        /// </summary>
        public string Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);
            var start = line.IndexOfAny(new[] { '{', '[' });
            var json = words.Length > 3 && start >= 0 ? line.Substring(start) : "";
            switch (words[0])
            {
                case "devices":
                    lock (sync)
                        return JsonConvert.SerializeObject(Devices.ToDictionary(d => d.Key, d => new { Type = d.Value["Add"]["deviceType"], Started = d.Value["Started"] }));
                case "card":
                    return CardRead(words[1], words[2], words.Length > 3 && !words[3].StartsWith("{") ? words[3] : "Mifare", null, json.Length > 0 ? JObject.Parse(json) : null)?.ToString(Formatting.None) ?? "no answer";
                case "send":
                    return Send(words[1], words[2], json.Length > 0 ? JObject.Parse(json) : null)?.ToString(Formatting.None) ?? "sent";
                case "detect":
                    var locker = json.Length > 0 ? JToken.Parse(json) : null;
                    Detect(words[1], words[2], locker as JObject, locker as JArray);
                    return "detected";
                case "booking":
                    Booking(words[1], JObject.Parse(line.Substring(line.IndexOf('{'))));
                    return "booked";
                case "config":
                    return GetConfiguration(words[1], string.Join(" ", words.Skip(2)));
                case "signals":
                    lock (sync)
                        return Devices[words[1]]["Signals"].ToString(Formatting.None);
                default:
                    return "unknown command";
            }
        }
    }
}
