/*
 * Configures an access-control unit over HTTPS REST and reads its events. Each request carries the
 * username and password as a NetworkCredential, and JSON replies are unwrapped from an envelope
 * that has a Successful flag; a failed reply throws with the error description. Configure edits
 * the unit's downloaded XML configuration in place and then uploads it. ProcessProfiles runs first
 * and fills time-profile slots, returning a map from benefit id to slot index. ProcessUsers then
 * pairs each user DTO with a User element, using that map to assign profiles while it reuses,
 * creates or trims cards, mobile keys, switch codes and access points. Subscribe returns the
 * subscription whose Id is passed to PullAsync for long polling and later to Unsubscribe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RestSharp;
using RestSharp.Extensions;
using JallaBex.Device.API;
using JallaBex.Device.IO.AccessUnit;
using JallaBex.Rest;
using JallaBex.Support;
using Newtonsoft.Json;
using RestSharp.Authenticators;

namespace JallaBex.Device.IO
{
    /// <summary>
    /// Overrides on the generic base supply the base URL, date format, credential attachment and
    /// JSON handling; authentication state is only a flag.
    /// </summary>
    public class AccessUnitClient : BaseRestClient<ErrorResponse>
    {
        /// <summary>
        /// Key in the profile map for the device-wide profile, and the fallback for users whose
        /// BenefitId has no entry. If device availabilities are given and a benefit also has id 0,
        /// Dictionary.Add throws on the duplicate key.
        /// </summary>
        private const long DEFAULT_PROFILE = 0;
        private readonly static System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        /// <summary>
        /// Sent in seconds as the subscription duration, so 90.
        /// </summary>
        private readonly static TimeSpan subscriptionInterval = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Sent in seconds (60) as the server-side long-poll wait; the client timeout is set 5 s
        /// longer so the HTTP call outlives the server's wait.
        /// </summary>
        private readonly static TimeSpan pullTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Ignores unknown JSON members, caps nesting at 20, and carries the JsonEnumTypeConverter
        /// added in InitializeConverters.
        /// </summary>
        private readonly JsonSerializerSettings deserializeSettings;
        private readonly string baseUrl;
        private readonly string username;
        private readonly string password;

        /// <summary>
        /// Set only by Authenticate; credentials themselves go on each request.
        /// </summary>
        private bool hasAuthentication = false;

        protected override string BaseUrl
        {
            get { return baseUrl; }
        }

        protected override string DateFormat
        {
            get { return "yyyy-MM-ddTHH:mm:ss"; }

        }

        public AccessUnitClient(string address, string username, string password)
        {
            // address is used as the host only, so the base URL is https on the default port with
            // the path /api.
            deserializeSettings = InitializeConverters(new JsonSerializerSettings() { MissingMemberHandling = MissingMemberHandling.Ignore, MaxDepth = 20 });
            baseUrl = CreateUri("https", address, "/api").ToString();
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Profiles must be processed before users, because ProcessUsers reads the slot indices
        /// that ProcessProfiles returns. A missing Version attribute throws NullReferenceException
        /// and a non-integer one throws FormatException. Null deviceAvailabilities or
        /// benefitAvailabilities just skips that group of profiles.
        /// </summary>
        public void Configure(XDocument config, List<OnfitUserDto> listUsers, List<DeviceEntranceTimeDto> deviceAvailabilities, List<OnfitTimeProfileDto> benefitAvailabilities)
        {
            var rootConfig = config.Root;
            var version = int.Parse(rootConfig.Attribute("Version").Value);

            // Process profiles
            var mapProfiles = ProcessProfiles(rootConfig.Element("Profiles").Elements("Profile").GetEnumerator(), deviceAvailabilities, benefitAvailabilities, version);

            // Before version 17, User elements are direct children of the root and form a fixed
            // set of slots.
            if (version < 17)
            {
                // Process users
                ProcessUsers(rootConfig.Elements("User").GetEnumerator(), listUsers.GetEnumerator(), mapProfiles, rootConfig.Element("License"), version);
            }
            else
            {
                // From version 17, users live under Directory, which is also the parent that new
                // User elements are appended to.
                ProcessDirectory(rootConfig.Element("Directory"), listUsers.GetEnumerator(), mapProfiles, version);
            }


            // write configuration
            WriteConfiguration(config);
        }

        /// <summary>
        /// Long poll: the unit holds the request for up to pullTimeout, and the client waits 65000
        /// ms before giving up.
        /// </summary>
        public async Task<PullResponse> PullAsync(Subscription subscription, CancellationToken cancellationToken)
        {
            var request = CreateRequest("/log/pull", Method.GET);
            request.AddQueryParameter("timeout", Convert.ToString((int)pullTimeout.TotalSeconds));
            request.AddQueryParameter("id", subscription.Id);
            request.Timeout = (int)pullTimeout.TotalMilliseconds + 5000;

            return await this.ExecuteAsync<PullResponse>(request, cancellationToken);
        }

        /// <summary>
        /// The filter is the comma-joined short type name, here just "CardEntered", and include=new
        /// asks for new events only.
        /// </summary>
        public Subscription Subscribe()
        {
            var request = CreateRequest("/log/subscribe", Method.POST);
            request.AddQueryParameter("duration", Convert.ToString((int)subscriptionInterval.TotalSeconds));
            request.AddQueryParameter("filter", CreateFilter(typeof(IO.AccessUnit.Event.CardEntered)));
            request.AddQueryParameter("include", "new");

            return Execute<Subscription>(request);
        }

        /// <summary>
        /// Short 3 s timeout so unsubscribing does not hang when the unit is unreachable.
        /// </summary>
        public void Unsubscribe(Subscription subscription)
        {
            var request = CreateRequest("/log/unsubscribe", Method.POST);
            request.AddQueryParameter("id", subscription.Id);
            request.Timeout = 3000;

            Execute(request);
        }

        /// <summary>
        /// action is the OutputState member name in lower case.
        /// </summary>
        public void SetOutput(string port, OutputState state)
        {
            var request = CreateRequest("/io/ctrl", Method.POST);
            request.AddQueryParameter("action", state.ToString().ToLowerInvariant());
            request.AddQueryParameter("port", port);
            Execute(request);
        }

        public void TriggerAutomation(string name)
        {
            var request = CreateRequest("/automation/trigger", Method.POST);
            request.AddQueryParameter("triggerId", name);
            Execute(request);
        }

        /// <summary>
        /// Credentials are attached per request here, since CreateAuthenticator supplies no
        /// authenticator.
        /// </summary>
        protected override RestRequest CreateRequest(string resource, Method method)
        {
            var request = base.CreateRequest(resource, method);
            request.Credentials = new NetworkCredential(username, password);
            return request;
        }

        /// <summary>
        /// The Execute helpers call this with the default throwOnError=false. On bad JSON it logs
        /// and returns default(T), which is null for reference types.
        /// </summary>
        protected override T Deserialize<T>(IRestResponse response, bool throwOnError = false)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(response.Content, deserializeSettings);
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw new SerializationException("Error while deserializing json!", ex);
                logger.Error("Error while deserializing json!", ex);
                return default(T);
            }
        }

        /// <summary>
        /// Used for calls whose envelope carries no data; an unsuccessful reply becomes a plain
        /// Exception with the unit's description.
        /// </summary>
        protected BaseResponse Execute(IRestRequest request)
        {
            var result = Execute<BaseResponse>(request, response => Deserialize<BaseResponse>(response));

            if (!result.Successful)
                throw new Exception(result.Error.Description);

            return result;
        }

        /// <summary>
        /// Unwraps BaseResult&lt;T&gt; and returns only Data after checking Successful.
        /// </summary>
        protected T Execute<T>(IRestRequest request) where T : new()
        {
            var result = Execute<BaseResult<T>>(request, response => Deserialize<BaseResult<T>>(response));

            if (!result.Successful)
                throw new Exception(result.Error.Description);

            // return result
            return result.Data;
        }

        /// <summary>
        /// Async twin of Execute&lt;T&gt;; the cancellation token flows into the base call.
        /// </summary>
        protected async Task<T> ExecuteAsync<T>(IRestRequest request, CancellationToken cancellationToken) where T : new()
        {
            var result = await ExecuteAsync<BaseResult<T>>(request, response => Deserialize<BaseResult<T>>(response), cancellationToken);

            if (!result.Successful)
                throw new Exception(result.Error.Description);

            // return result
            return result.Data;
        }

        /// <summary>
        /// Goes through base.Execute for the raw response, because the body is XML, not the JSON
        /// envelope. XDocument.Parse throws if the body is not well-formed XML.
        /// </summary>
        public XDocument GetConfiguration()
        {
            var request = CreateRequest("/config", Method.GET);
            request.RequestFormat = DataFormat.Xml;

            var response = base.Execute(request);

            return XDocument.Parse(response.Content);
        }

        /// <summary>
        /// The document is serialized without indentation, encoded as UTF-8 and sent as the
        /// multipart file part "blob-cfg" named config.xml. The JSON reply is still checked through
        /// Execute.
        /// </summary>
        private void WriteConfiguration(XDocument config)
        {
            var request = CreateRequest("/config", Method.PUT);
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddFile("blob-cfg", encoding.GetBytes(config.ToString(SaveOptions.DisableFormatting)), "config.xml", "application/xml");

            Execute(request);
        }

        public SystemInformation GetSystemInformation()
        {
            var request = CreateRequest("/system/info", Method.GET);
            return Execute<SystemInformation>(request);
        }

        protected override bool HasAuthentication
        {
            get { return hasAuthentication; }
        }

        /// <summary>
        /// Only records that authentication has happened; the credentials are already on every
        /// request.
        /// </summary>
        protected override void Authenticate(IRestClient client)
        {
            hasAuthentication = true;
        }

        protected override IAuthenticator CreateAuthenticator()
        {
            return null;
        }

        /// <summary>
        /// Logs the body and returns false, so an authorization failure is never retried.
        /// </summary>
        protected override bool CanRetryAuthentication(IRestResponse response)
        {
            logger.Warn("Authorization error:");
            logger.Warn(response.Content);
            return false;
        }

        protected override bool CheckCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Joins Type.Name values with commas, e.g. CardEntered, giving "CardEntered".
        /// </summary>
        private static string CreateFilter(params Type[] types)
        {
            return String.Join(",", types.Select(t => t.Name));
        }

        /// <summary>
        /// No port is set, so the Uri uses the scheme's default port.
        /// </summary>
        private static Uri CreateUri(string scheme, string host, string path)
        {
            var uriBuilder = new UriBuilder();
            uriBuilder.Scheme = scheme;
            uriBuilder.Host = host;
            uriBuilder.Path = path;

            return uriBuilder.Uri;
        }

        private static JsonSerializerSettings InitializeConverters(JsonSerializerSettings settings)
        {
            settings.Converters.Add(new JsonEnumTypeConverter());
            return settings;
        }

        /// <summary>
        /// With a profile, makes sure exactly two AccessPoints entries (At 0 and 1) exist, each
        /// with Profiles text "P=&lt;slot&gt;", e.g. slot 3 gives "P=3". Missing ones are created
        /// before predecessor, the Cards element. Without a profile the loop is skipped and every
        /// remaining AccessPoints entry is removed.
        /// </summary>
        private void ProcessAccessPoints(IEnumerator<XElement> enumerator, XElement predecessor, int? profileIndex, int configVersion)
        {
            if (profileIndex != null)
            {
                for (int i = 0; i < 2; i++)
                {
                    XElement elementAccessPoint = null, elementAccessPointProfiles = null;
                    if (enumerator.MoveNext())
                    {
                        elementAccessPoint = enumerator.Current;
                        elementAccessPointProfiles = elementAccessPoint.Element("Profiles");
                    }
                    else
                    {
                        elementAccessPoint = new XElement("AccessPoints");
                        elementAccessPoint.SetAttributeValue("At", i);

                        predecessor.AddBeforeSelf(elementAccessPoint);
                    }

                    if (elementAccessPointProfiles == null)
                    {
                        elementAccessPointProfiles = new XElement("Profiles");
                        elementAccessPoint.Add(elementAccessPointProfiles);
                    }

                    elementAccessPointProfiles.SetValue("P=" + profileIndex.Value);
                }
            }

            // Extra elements are collected first and removed afterwards, because removing nodes
            // from a lazily enumerated Elements() sequence during iteration can end the iteration
            // early.
            var surplus = new List<XElement>();
            while (enumerator.MoveNext())
                surplus.Add(enumerator.Current);
            surplus.ForEach(e => e.Remove());
        }

        /// <summary>
        /// Keeps the first Card, removes the rest, and creates one with At 0 if none exists.
        /// elementNumber returns the element that holds the card number: the Id child before
        /// version 17, or the Card itself from 17.
        /// </summary>
        private void ProcessCards(IEnumerator<XElement> enumerator, XElement predecessor, int? profileIndex, out XElement elementCard, out XElement elementNumber, int configVersion)
        {
            XElement elementCardProfiles = null;

            // get preferred card
            elementCard = null;
            var surplus = new List<XElement>();
            for (int i = 0; enumerator.MoveNext(); i++)
            {
                var item = enumerator.Current;

                if (i == 0)
                {
                    // update the first element
                    elementCard = item;
                }
                else
                {
                    // remove additional elements
                    surplus.Add(item);
                }
            }
            // Deferred removal, for the same enumeration reason as in ProcessAccessPoints.
            surplus.ForEach(e => e.Remove());

            // create new card if none found
            if (elementCard == null)
            {
                // Before 17, the new Card goes after predecessor as a sibling and wraps an Id
                // element; below 13 it also carries its own Profiles child.
                if (configVersion < 17)
                {
                    elementNumber = new XElement("Id");
                    elementCard = new XElement("Card", elementNumber);
                    predecessor.AddAfterSelf(elementCard);

                    if (configVersion < 13)
                    {
                        elementCardProfiles = new XElement("Profiles");
                        elementCard.Add(elementCardProfiles);
                    }
                }
                else
                {
                    // From 17, the new Card is appended inside predecessor, the Cards container,
                    // and its own text is the number.
                    elementCard = new XElement("Card");
                    predecessor.Add(elementCard);

                    elementNumber = elementCard;
                }

                elementCard.SetAttributeValue("At", 0);
            }
            else
            {
                if (configVersion < 17)
                {
                    elementNumber = elementCard.Element("Id");
                    elementCardProfiles = elementCard.Element("Profiles");
                }
                else
                    elementNumber = elementCard;
            }

            // Profile values are offset by one so that 0 means no profile, e.g. slot 2 is written
            // as 3. Only versions below 13 have card-level Profiles, so this is a no-op otherwise.
            elementCardProfiles?.SetValue(profileIndex.HasValue ? profileIndex.Value + 1 : 0);
        }

        private void ProcessDirectory(XElement directory, IEnumerator<OnfitUserDto> listUsers, Dictionary<long, int> profileMapping, int configVersion)
        {
            ProcessUsers(directory.Elements("User").GetEnumerator(), listUsers, profileMapping, directory, configVersion);
        }

        /// <summary>
        /// Keeps one MobileKey, or creates one with At 0 after predecessor, which is the Card. Its
        /// Id is then cleared and its Profiles, if present, set to 0, so mobile keys are always
        /// reset, never filled.
        /// </summary>
        private void ProcessMobileKeys(IEnumerator<XElement> enumerator, XElement predecessor, out XElement elementResult, int configVersion)
        {
            XElement elementProfiles = null;
            XElement elementNumber = null;

            // try to retrieve the key!
            elementResult = null;
            var surplus = new List<XElement>();
            for (int i = 0; enumerator.MoveNext(); i++)
            {
                var item = enumerator.Current;

                if (i == 0)
                {
                    // keep the first element!
                    elementResult = item;
                }
                else
                {
                    // remove additional elements!
                    surplus.Add(item);
                }
            }
            surplus.ForEach(e => e.Remove());

            // create new MobileKey if none found
            if (elementResult == null)
            {
                elementNumber = new XElement("Id");
                elementResult = new XElement("MobileKey", elementNumber);

                if (configVersion < 13)
                {
                    elementProfiles = new XElement("Profiles");
                    elementResult.Add(elementProfiles);
                }

                elementResult.SetAttributeValue("At", 0);
                predecessor.AddAfterSelf(elementResult);
            }
            else
            {
                elementNumber = elementResult.Element("Id");
                elementProfiles = elementResult.Element("Profiles");
            }

            // reset values
            elementNumber.RemoveAll();

            elementProfiles?.SetValue(0);
        }

        /// <summary>
        /// Profile elements are consumed in document order. The first goes to the device
        /// availabilities under DEFAULT_PROFILE, then one goes to each benefit under its BenefitId;
        /// each maps to the element's At index. Example: device availabilities and benefits 7 and 9
        /// over profiles At 0..3 give {0:0, 7:1, 9:2}, and profile 3 is cleared. Running out of
        /// profile elements throws.
        /// </summary>
        private Dictionary<long, int> ProcessProfiles(IEnumerator<XElement> enumerator, List<DeviceEntranceTimeDto> deviceAvailabilities, List<OnfitTimeProfileDto> benefitAvailabilities, int configVersion)
        {
            Dictionary<long, int> result = new Dictionary<long, int>();

            //update device profile if there are device availabilities
            if (deviceAvailabilities != null)
            {
                if (enumerator.MoveNext())
                {
                    var childProfile = enumerator.Current;
                    var indexAt = int.Parse(childProfile.Attribute("At").Value);
                    // The device-wide profile is named after ApplicationInfo.ProductBrand.
                    ProcessDays(childProfile, deviceAvailabilities, ApplicationInfo.ProductBrand, configVersion);
                    result.Add(DEFAULT_PROFILE, indexAt);
                }
                else
                {
                    throw new Exception("No more profiles left!");
                }
            }

            //update user profiles
            if (benefitAvailabilities != null)
            {
                foreach (var availability in benefitAvailabilities)
                {
                    if (enumerator.MoveNext())
                    {
                        var childProfile = enumerator.Current;
                        var indexAt = int.Parse(childProfile.Attribute("At").Value);
                        ProcessDays(childProfile, availability.Availabilities, availability.Name, configVersion);
                        result.Add(availability.BenefitId, indexAt);
                    }
                    else
                    {
                        throw new Exception("No more profiles left!");
                    }
                }
            }

            //clear not needed profiles
            while (enumerator.MoveNext())
            {
                var childProfile = enumerator.Current;
                ProcessDays(childProfile, null, null, configVersion);
            }

            return result;
        }

        /// <summary>
        /// A null name clears the Name element, and null availabilities clear every schedule.
        /// </summary>
        private void ProcessDays(XElement elementProfile, IEnumerable<DeviceAvailabilityDto> availabilities, string name, int configVersion)
        {
            // rename the profile
            var elementName = elementProfile.Element("Name");
            if (name != null)
                elementName.SetValue(name);
            else
                elementName.RemoveAll();

            // Before 17, each Day element matches DTOs whose DayOfWeek integer equals its At
            // attribute (Sunday is 0). Its Schedule gets comma-joined start-end ranges sorted by
            // start, e.g. "08:00-10:00,10:30-11:30".
            if (configVersion < 17)
            {
                // process each day
                foreach (var elementDay in elementProfile.Elements("Day"))
                {
                    // get available access entrances
                    var elementSchedule = elementDay.Element("Schedule");
                    IEnumerable<DeviceAvailabilityDto> schedule = null;

                    if (availabilities != null)
                    {
                        var indexDay = int.Parse(elementDay.Attribute("At").Value);
                        schedule = availabilities
                            .Where(dto => (int)dto.DayOfWeek == indexDay).OrderBy(dto => dto.StartTime);
                    }

                    // assign to day
                    if (schedule != null && schedule.Any())
                        elementSchedule.SetValue(string.Join(",", schedule.Select(dto => string.Format("{0}-{1}", dto.StartTime.ToString(@"hh\:mm"), dto.EndTime.ToString(@"hh\:mm")))));
                    else
                        elementSchedule.RemoveAll();
                }
            }
            else
            {
                var listSheduleDays = new List<string>();
                var elementSchedule = elementProfile.Element("Schedule");

                // process each day
                if (availabilities != null)
                {
                    // From 17, one Schedule holds all days: Enum.GetValues yields Sunday (0) to
                    // Saturday (6), and days without entries are skipped, e.g.
                    // "D=1@08:00-10:00;D=3@09:00-11:00".
                    foreach (DayOfWeek dayOfWeek in Enum.GetValues(typeof(DayOfWeek)))
                    {
                        // get available access entrances
                        var schedule = availabilities
                            .Where(dto => dto.DayOfWeek == dayOfWeek).OrderBy(dto => dto.StartTime);

                        if (schedule != null && schedule.Any())
                            listSheduleDays.Add(string.Format("D={0}@{1}", (int)dayOfWeek, string.Join(",", schedule.Select(dto => string.Format("{0}-{1}", dto.StartTime.ToString(@"hh\:mm"), dto.EndTime.ToString(@"hh\:mm"))))));
                    }
                }

                if (listSheduleDays.Count > 0)
                    elementSchedule.SetValue(string.Join(";", listSheduleDays));
                else
                    elementSchedule.RemoveAll();
            }
        }

        /// <summary>
        /// Makes sure exactly two SwitchCode entries (At 0 and 1) exist, clears their Code and sets
        /// any Profiles to 0, then removes the rest.
        /// </summary>
        private void ProcessSwitchCodes(IEnumerator<XElement> enumerator, XElement predecessor, int configVersion)
        {
            for (int i = 0; i < 2; i++)
            {
                XElement elementSwitchCode = null, elementAction = null, elementIndex = null;
                if (enumerator.MoveNext())
                {
                    elementSwitchCode = enumerator.Current;
                    elementIndex = elementSwitchCode.Element("Code");
                    elementAction = elementSwitchCode.Element("Profiles");
                }
                else
                {
                    elementIndex = new XElement("Code");
                    elementSwitchCode = new XElement("SwitchCode", elementIndex);

                    if (configVersion < 13)
                    {
                        elementAction = new XElement("Profiles");
                        elementSwitchCode.Add(elementAction);
                    }

                    elementSwitchCode.SetAttributeValue("At", i);
                    predecessor.AddAfterSelf(elementSwitchCode);
                    // Moving predecessor forward puts the second new switch code after the first,
                    // which keeps At order.
                    predecessor = elementSwitchCode;
                }

                elementIndex.RemoveAll();
                elementAction?.SetValue(0);
            }

            var surplus = new List<XElement>();
            while (enumerator.MoveNext())
                surplus.Add(enumerator.Current);
            surplus.ForEach(e => e.Remove());
        }

        /// <summary>
        /// Each pass pairs the next usable DTO with the next User element. Before 17 the slot count
        /// is fixed: the loop ends when the XML slots run out, leftover DTOs are dropped, and
        /// leftover slots are blanked and disabled. From 17, new User elements are appended when
        /// DTOs outnumber elements, and leftover elements are removed at the end.
        /// </summary>
        private void ProcessUsers(IEnumerator<XElement> enumerator, IEnumerator<OnfitUserDto> listUsers, Dictionary<long, int> profileMapping, XElement predecessor, int configVersion)
        {
            var unusedUsers = new List<XElement>();
            while (true)
            {
                XElement elementUser = null;
                XElement elementName = null, elementEmail = null, elementAccess = null, elementCard = null, elementIndex = null, elementMobileKey = null;
                int? profileIndex = null;

                // grab next user
                OnfitUserDto user = null;
                string numberAsHex;

                bool hasNext;
                // Skips DTOs whose hex card number is shorter than 6 or longer than 32 characters.
                // This also skips numbers ToHexString could not convert, since it returns an empty
                // string.
                do
                {
                    hasNext = listUsers.MoveNext();
                    user = hasNext ? listUsers.Current : null;
                    numberAsHex = hasNext ? ToHexString(user.CardNumber) : null;
                }
                while (hasNext && (numberAsHex.Length < 6 || numberAsHex.Length > 32));

                // grab corresponding user element
                if (configVersion < 17)
                {
                    if (!enumerator.MoveNext())
                        break;

                    elementUser = enumerator.Current;
                }
                else
                {
                    if (hasNext)
                    {
                        // grab xml element
                        if (enumerator.MoveNext())
                        {
                            elementUser = enumerator.Current;
                        }
                        else
                        {
                            elementUser = new XElement("User");
                            // At continues the numbering from the current count of User children,
                            // e.g. 5 existing users give At 5.
                            elementUser.SetAttributeValue("At", predecessor.Elements("User").Count());
                            predecessor.Add(elementUser);
                        }
                    }
                    else
                    {
                        // remove unused users!
                        if (!enumerator.MoveNext())
                            break;

                        // grab xml element
                        elementUser = enumerator.Current;
                        // Removal is deferred until after the loop so the lazy User enumeration is
                        // not cut short.
                        unusedUsers.Add(elementUser);

                        continue;
                    }
                }

                // A missing BenefitId falls back to the device-wide profile. If neither is mapped,
                // profileIndex stays null, which writes Profiles 0 and leaves no access points.
                if (hasNext)
                {
                    // map profile
                    if (profileMapping.ContainsKey(user.BenefitId))
                        profileIndex = profileMapping[user.BenefitId];
                    else if (profileMapping.ContainsKey(DEFAULT_PROFILE))
                        profileIndex = profileMapping[DEFAULT_PROFILE];
                }

                if (configVersion < 17)
                {
                    // fetch needed elements!
                    elementName = elementUser.Element("ShortName");
                    elementEmail = elementUser.Element("Email");
                    elementAccess = elementUser.Element("RestrictedAccess");
                    // Placement chain for new elements: Card after RestrictedAccess, MobileKey
                    // after Card, SwitchCodes after MobileKey.
                    ProcessCards(elementUser.Elements("Card").GetEnumerator(), elementAccess, profileIndex, out elementCard, out elementIndex, configVersion);
                    ProcessMobileKeys(elementUser.Elements("MobileKey").GetEnumerator(), elementCard, out elementMobileKey, configVersion);
                    ProcessSwitchCodes(elementUser.Elements("SwitchCode").GetEnumerator(), elementMobileKey, configVersion);

                    // From 13, profiles sit on the user rather than the card; the lambda places a
                    // new Profiles element directly before the Card, with the same +1 offset.
                    if (configVersion >= 13)
                    {
                        //Add user profile!
                        elementUser.EnsureElement("Profiles", element => elementCard.AddBeforeSelf(element)).SetValue(profileIndex.HasValue ? profileIndex.Value + 1 : 0);
                    }
                }
                else
                {
                    // The Uuid comes from CustomerNumber through StringUtils.ToGuid; a new Uuid
                    // element is inserted as the user's first child.
                    var elementUuid = elementUser.EnsureElement("Uuid", element => elementUser.AddFirst(element));
                    if (hasNext)
                        elementUuid.SetValue(StringUtils.ToGuid(user.CustomerNumber).ToString());
                    else
                        elementUuid.RemoveAll();

                    // fetch needed elements!
                    elementName = elementUser.EnsureElement("Name", element => elementUuid.AddAfterSelf(element));
                    elementEmail = elementUser.EnsureElement("Email", element => elementName.AddAfterSelf(element));
                    elementAccess = elementUser.EnsureElement("Access", element => elementEmail.AddAfterSelf(element));

                    //Cards
                    var elementCards = elementAccess.EnsureElement("Cards", element => elementAccess.Add(element));
                    ProcessCards(elementCards.Elements("Card").GetEnumerator(), elementCards, profileIndex, out elementCard, out elementIndex, configVersion);

                    //AccessPoints
                    ProcessAccessPoints(elementAccess.Elements("AccessPoints").GetEnumerator(), elementCards, profileIndex, configVersion);
                }

                // Filled users get name, card hex and email. Users with no DTO have them cleared,
                // and an empty email clears the Email element.
                if (hasNext)
                {
                    // update information
                    elementName.SetValue(user.Name);
                    elementIndex.SetValue(numberAsHex);

                    // set email if available
                    if (!String.IsNullOrEmpty(user.Email))
                        elementEmail.SetValue(user.Email);
                    else
                        elementEmail.RemoveAll();
                }
                else
                {
                    elementName.RemoveAll();
                    elementIndex.RemoveAll();
                    elementEmail.RemoveAll();
                }

                if (configVersion < 17)
                {
                    elementUser.Element("Enabled").SetValue(hasNext ? 1 : 0);
                    // Before 17, access restrictions are reset to empty date and time fields, the
                    // virtual number is cleared and Enabled marks whether the slot holds a user.
                    elementAccess.ReplaceWith(new XElement("RestrictedAccess", new XElement("FromDate"), new XElement("FromTime"), new XElement("ToDate"), new XElement("ToTime")));
                    elementUser.Element("VirtualNumber").RemoveAll();

                    // Below 15, AuthenticationMode is reset to 0.
                    if (configVersion < 15)
                        elementUser.Element("AuthenticationMode").SetValue(0);
                }
                else
                {
                    // From 17, validity limits and any virtual card are removed, so access is
                    // bound only by profile and card.
                    elementAccess.Element("ValidFrom")?.Remove();
                    elementAccess.Element("ValidTo")?.Remove();
                    elementAccess.Element("VirtualCard")?.Remove();
                }
            }

            // Unused Directory users are removed only now that enumeration is finished.
            unusedUsers.ForEach(e => e.Remove());
        }

        /// <summary>
        /// The byte count picks the output width: up to 4 bytes uses 4, up to 7 uses 7 and up to 10
        /// uses 10. Longer input or any conversion error is logged and returns an empty string,
        /// which the length filter in ProcessUsers rejects.
        /// </summary>
        private string ToHexString(string cardNumber)
        {
            try
            {
                var bytes = LittleEndianConverter.ToByteArray(cardNumber);

                // reverse bytes and then convert it to a hexadecimal string
                if (bytes.Length <= 4)
                    return LittleEndianConverter.ToHexString(bytes, 4);
                else if (bytes.Length <= 7)
                    return LittleEndianConverter.ToHexString(bytes, 7);
                else if (bytes.Length <= 10)
                    return LittleEndianConverter.ToHexString(bytes, 10);
                else
                    throw new Exception("Invalid UID!");
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Error parsing number '{0}'!", cardNumber), exception);
                return String.Empty;
            }
        }
    }
}
