// Stand-in for the LORRIVEX Relaxx locker server (TCP port 8237, the Pelnorex JSON protocol of
// Relaxx.Client). It is not the server: it keeps authorization groups, authorization tags (a card
// with its member, group and validity) and lockers, answers each request from that state, and
// pushes a locker event when a run or a test opens or closes a locker.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public class RelaxxServer : PelnorexJsonServer
    {
        public const int DefaultPort = 8237;

        public RelaxxServer(int port = DefaultPort, string password = "LORRIVEX", params string[] groups)
            : base(port, password)
        {
            foreach (var group in groups)
                Groups.Add(new JObject { ["RecordId"] = Guid.NewGuid(), ["Name"] = group, ["ValidFrom"] = DateTime.Today, ["ValidUntil"] = DateTime.MaxValue });
        }

        public List<JObject> Groups { get; } = new List<JObject>();

        /// <summary>
        /// The saved authorization tags (RecordId, CardUID, MemberNumber, AuthorizationGroupRecordId, ...).
        /// </summary>
        public List<JObject> Tags { get; } = new List<JObject>();

        /// <summary>
        /// Lockers by number: Number, LockerGroupName, State (Free or InUse), CardUIDInUse.
        /// </summary>
        public List<JObject> Lockers { get; } = new List<JObject>();

        protected override JObject Answer(JObject request)
        {
            var reply = Reply(request);
            lock (sync)
            {
                switch ((string)request["Caption"])
                {
                    case "KeepAliveRequest":
                        break;
                    case "GetAuthorizationGroupsRequest":
                        // EvictDataCarriers leaves the groups' authorizations out.
                        reply["AuthorizationGroups"] = new JArray(Groups.Select(g => (bool?)request["EvictDataCarriers"] == true ? g : With(g, "Authorizations", new JArray(Tags.Where(t => (string)t["AuthorizationGroupRecordId"] == (string)g["RecordId"])))));
                        reply["UseAuthorizationList"] = true;
                        reply["DefaultValidUntil"] = DateTime.MaxValue;
                        break;
                    case "SaveAuthorizationGroupsRequest":
                        foreach (JObject group in (JArray)request["AuthorizationGroups"] ?? new JArray())
                        {
                            Groups.RemoveAll(g => (string)g["RecordId"] == (string)group["RecordId"]);
                            Groups.Add(group);
                        }
                        break;
                    case "GetAuthorizationsRequest":
                        reply["AuthorizationTags"] = new JArray(Tags.Where(t => Matches(t, "CardUID", request["CardUID"]) && Matches(t, "MemberNumber", request["MemberNumber"])));
                        break;
                    case "SaveDataCarrierRequest":
                        var tag = (JObject)request["AuthorizationTag"];
                        if (!Groups.Any(g => (string)g["RecordId"] == (string)tag["AuthorizationGroupRecordId"]))
                            return Reply(request, false, "Authorization group not found");
                        if (Tags.Any(t => (string)t["CardUID"] == (string)tag["CardUID"] && (string)t["RecordId"] != (string)tag["RecordId"]))
                            return Reply(request, false, "Data carrier is not unique");
                        Tags.RemoveAll(t => (string)t["RecordId"] == (string)tag["RecordId"]);
                        Tags.Add(tag);
                        break;
                    case "DeleteDataCarrierRequest":
                        if (Tags.RemoveAll(t => (string)t["RecordId"] == (string)request["AuthorizationTagRecordId"]) == 0)
                            return Reply(request, false, "Data carrier not found");
                        break;
                    case "GetLockersInUseRequest":
                        reply["LockersInUse"] = new JArray(Lockers.Where(l => (string)l["State"] != "Free" && (string)l["CardUIDInUse"] == (string)request["DataCarrierUID"]));
                        break;
                    default:
                        return Reply(request, false, $"Unknown request '{request["Caption"]}'");
                }
            }
            return reply;
        }

        private static bool Matches(JObject tag, string name, JToken value)
        {
            return value == null || value.Type == JTokenType.Null || (string)tag[name] == (string)value;
        }

        private static JObject With(JObject source, string name, JToken value)
        {
            var copy = (JObject)source.DeepClone();
            copy[name] = value;
            return copy;
        }

        /// <summary>
        /// A card closes (takes) or opens (frees) a locker; an authorized card is needed to close
        /// one. The locker event is pushed to the device manager.
        /// </summary>
        public string Locker(string action, string number, string group, string cardNumber)
        {
            JObject locker;
            lock (sync)
            {
                if (action == "close" && !Tags.Any(t => (string)t["CardUID"] == cardNumber))
                    return "refused: card not authorized";
                locker = Lockers.FirstOrDefault(l => (string)l["Number"] == number);
                if (locker == null)
                    Lockers.Add(locker = new JObject { ["RecordId"] = Guid.NewGuid(), ["Number"] = number, ["LockerGroupName"] = group, ["Address"] = 0 });
                locker["State"] = action == "close" ? "InUse" : "Free";
                locker["CardUIDInUse"] = action == "close" ? cardNumber : null;
            }
            Push("LockerEventNotification", new JObject
            {
                ["CardUID"] = cardNumber,
                ["Locker"] = locker,
                ["Event"] = action == "close" ? "Closed" : "Opened",
                ["PreviousState"] = action == "close" ? "Free" : "InUse",
                ["EventDateTime"] = DateTime.Now
            }, false, TimeSpan.Zero);
            return (string)locker["State"];
        }

        /// <summary>
        /// Control lines: "tags", "groups", "lockers", "close LOCKER GROUP CARD", "open LOCKER GROUP CARD".
        /// </summary>
        public string Execute(string line)
        {
            var words = line.Split(' ');
            lock (sync)
            {
                switch (words[0])
                {
                    case "tags": return JsonConvert.SerializeObject(Tags);
                    case "groups": return JsonConvert.SerializeObject(Groups);
                    case "lockers": return JsonConvert.SerializeObject(Lockers);
                }
            }
            if (words[0] == "close" || words[0] == "open")
                return Locker(words[0], words[1], words[2], words[3]);
            return "unknown command";
        }
    }
}
