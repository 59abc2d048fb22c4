/*
 * Two locker and time-device integrations sit inside the LORRIVEX manager class. The G7 Time
 * compatibility device reads every configuration group from the device and indexes it by name. It
 * fills the price list, timer and compatibility groups with parameters and writes each group back,
 * stopping at the first group the client fails to configure. The Relaxx device wraps a JSON
 * client. Opening it connects, authenticates, picks one authorization group and registers
 * notification handlers. Check-in and check-out events then add or remove card authorizations,
 * REST locker cards are synchronized into the device, and locker notifications become device event
 * log entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.G7;
using JallaBex.Device.IO.Pelnorex.Json;
using JallaBex.Device.IO.Pelnorex.Relaxx;
using JallaBex.Events;
using JallaBex.Exceptions;
using JallaBex.Support;
using log4net;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        #region Device -> G7
        public abstract partial class G7 : Device
        {
            #region G7 Devices

            #region Time
            public partial class Time : G7, IBenefitDevice, IInitializingDevice
            {
                #region Compatibility
                public partial class Compatibility : DirectConnect.Time6100
                {
                    /// <summary>
                    /// Reads the configuration once and shares the same dictionary between the
                    /// benefit update and the compatibility step. Because of the short-circuiting
                    /// &amp;&amp;, the compatibility group is not configured when the price list or
                    /// timer step returns false.
                    /// </summary>
                    public override bool Initialize(Command command)
                    {
                        // The lambda is passed to compatibility.Execute together with a client. It
                        // yields the combined boolean result of the configuration steps.
                        return compatibility.Execute(client =>
                        {
                            // Groups are keyed by their Name. ToDictionary throws
                            // ArgumentException if two groups share a name. A lookup such as
                            // configuration["time_PriceList"] throws KeyNotFoundException if the
                            // device does not report that group.
                            var configuration = client.GetConfiguration().ToDictionary(group => group.Name);
                            return UpdateBenefits(client, command.LastModified, configuration) &&
                                   ConfigureCompatibility(client, configuration["time_FunlineCompatibility"]);
                        });
                    }

                    /// <summary>
                    /// Same flow as Initialize without the compatibility group, so only the price
                    /// list and timer groups are rewritten.
                    /// </summary>
                    public override bool UpdateBenefits(Command command)
                    {
                        return compatibility.Execute(client =>
                        {
                            var configuration = client.GetConfiguration().ToDictionary(group => group.Name);
                            // lastModified is passed through to GetBenefit together with the
                            // freshly read configuration, so the device's current groups are
                            // edited rather than rebuilt.
                            return UpdateBenefits(client, command.LastModified, configuration);
                        });
                    }

                    /// <summary>
                    /// The cast to int truncates rather than rounds, and D3 sets a minimum width,
                    /// not a maximum. For example, 2.5 gives 250 and "250", 0.05 gives "005", 0.057
                    /// gives 5.7 and then "005", and 12.34 gives "1234". A price whose value times
                    /// 100 exceeds the int range makes the decimal-to-int cast throw
                    /// OverflowException.
                    /// </summary>
                    protected override string FormatOnlinePrice(decimal price)
                    {
                        // G7 expects the online price in cents, so multiply by 100 and print it with 3 digits (leading zeros)
                        return ((int)(price * 100)).ToString("D3");
                    }

                    /// <summary>
                    /// Only the fingerprint parameter is overwritten. Every other parameter in the
                    /// group keeps the value read from the device before the group is sent back.
                    /// </summary>
                    private bool ConfigureCompatibility(Client client, ConfigurationGroup configurationGroup)
                    {
                        configurationGroup.Parameters["FiuVerificationBeforeCardident"] = verifyFingerprint;
                        return client.Configure(configurationGroup);
                    }

                    /// <summary>
                    /// Prices are rounded to two decimals with Math.Round's default
                    /// midpoint-to-even rule. Durations are sent as whole seconds, with fractions
                    /// truncated by the cast: a base duration of 90.9 seconds becomes 90, and 1.5
                    /// minutes becomes 90.
                    /// </summary>
                    private bool ConfigurePriceList(Client client, ConfigurationGroup configurationGroup, DirectConnect.Time.BenefitResponseDto benefit)
                    {
                        configurationGroup.Parameters["BasePrice"] = Math.Round(benefit.BasePrice, 2);
                        configurationGroup.Parameters["BaseTime"] = (int)benefit.BaseDuration.TotalSeconds;
                        // The currency symbol comes from the region field, not from the benefit.
                        configurationGroup.Parameters["Currency"] = region.CurrencySymbol;
                        // IntervalCount is sent as MaxSteps. StepPrice and StepTime describe one
                        // such interval.
                        configurationGroup.Parameters["MaxSteps"] = benefit.IntervalCount;
                        configurationGroup.Parameters["StepPrice"] = Math.Round(benefit.IntervalPrice, 2);
                        configurationGroup.Parameters["StepTime"] = (int)benefit.IntervalDuration.TotalSeconds;
                        configurationGroup.Parameters["ShowPrice"] = showPrice;
                        return client.Configure(configurationGroup);
                    }

                    /// <summary>
                    /// The device is contacted only when at least one of the two times is set. With
                    /// neither set, the method returns true without a call, so UpdateBenefits still
                    /// reports success. An unset time keeps the value already in the group read
                    /// from the device. For example, preActiveTime of 2 minutes with postActiveTime
                    /// null sends PreActiveTime = 120 and leaves PostActiveTime untouched.
                    /// </summary>
                    private bool ConfigureTimer(Client client, ConfigurationGroup configurationGroup)
                    {
                        if (preActiveTime != null || postActiveTime != null)
                        {
                            if (preActiveTime != null)
                            {
                                configurationGroup.Parameters["PreActiveTime"] = (int)preActiveTime.Value.TotalSeconds;
                            }

                            if (postActiveTime != null)
                            {
                                configurationGroup.Parameters["PostActiveTime"] = (int)postActiveTime.Value.TotalSeconds;
                            }

                            return client.Configure(configurationGroup);
                        }

                        return true;
                    }

                    /// <summary>
                    /// The price list is written before the timer. If the price list step returns
                    /// false, the timer group is not sent.
                    /// </summary>
                    private bool UpdateBenefits(Client client, DateTime? lastModified, Dictionary<string, ConfigurationGroup> configuration)
                    {
                        var benefit = GetBenefit(lastModified);
                        return ConfigurePriceList(client, configuration["time_PriceList"], benefit) &&
                               ConfigureTimer(client, configuration["time_Timer"]);
                    }
                }
                #endregion
            }
            #endregion

            #endregion


        }
        #endregion


        #region Device -> Relaxx
         public partial class Relaxx : Device, ICheckinEventReceiverDevice, ICheckoutEventReceiverDevice, ILockerInfoDevice, ILockerCardDevice
        {
            public partial class Client : PelnorexJsonClient
            {
                /// <summary>
                /// Public defaults for callers. The constructor below always takes host, port and
                /// password explicitly and does not fall back to these.
                /// </summary>
                public const string DEFAULT_PASSWORD = "LORRIVEX";
                public const int DEFAULT_PORT = 8237;

                /// <summary>
                /// Handlers held here are unsubscribed from MessageReceived and the list is emptied
                /// on Disconnect, so a later connection does not keep stale handlers.
                /// </summary>
                private readonly List<MessageHandler> listReceiver = new List<MessageHandler>();
                /// <summary>
                /// Thirty seconds, in milliseconds. GetAuthorizations uses it instead of
                /// ReadTimeout because an authorization query can return many tags.
                /// </summary>
                private int LONG_RUNNING_TIMEOUT = 30 * 1000;

                public Client(string host, int port, string password)
                    : base(host, port, password)
                {
                }

                /// <summary>
                /// Handlers are detached before the base connection is closed.
                /// </summary>
                public override void Disconnect()
                {
                    listReceiver.ForEach(handler => MessageReceived -= handler);
                    listReceiver.Clear();
                    base.Disconnect();
                }

                /// <summary>
                /// Creates a group that is valid from the local current time with no end date,
                /// since ValidUntil is DateTime.MaxValue. The RecordId is derived from the name
                /// through ToGuid. The call blocks until the save succeeds or ReadTimeout elapses.
                /// </summary>
                public void CreateGroup(string name)
                {
                    Send<SaveAuthorizationGroupsResponse>(new SaveAuthorizationGroupsRequest
                    {
                        AuthorizationGroups = new List<AuthorizationGroup>
                        {
                            new AuthorizationGroup
                            {
                                Name = name,
                                RecordId = name.ToGuid(),
                                ValidFrom = DateTime.Now,
                                ValidUntil = DateTime.MaxValue
                            }
                        }
                    }).WaitForSuccess(ReadTimeout);
                }

                /// <summary>
                /// Blocks for up to LONG_RUNNING_TIMEOUT. The returned list is the caller's to
                /// modify, as UpdateLockerCards does.
                /// </summary>
                public List<AuthorizationTag> GetAuthorizations(GetAuthorizationsRequest request)
                {
                    return Send<GetAuthorizationsResponse>(request).WaitForSuccess(LONG_RUNNING_TIMEOUT).AuthorizationTags;
                }
            }

            /// <summary>
            /// Marks locker-card tags. It is written as MemberNumber when a locker card is saved
            /// and used as the MemberNumber filter when the existing locker cards are read back.
            /// </summary>
            private const string KEY_LOCKER_CARD = "LockerCard";

            private readonly Client client;
            private readonly string groupName;
            /// <summary>
            /// Resolved in Open and used as the AuthorizationGroupRecordId of every tag this class
            /// saves. It is null until Open has succeeded.
            /// </summary>
            AuthorizationGroup group;


            /// <summary>
            /// Only builds the client. No connection is made until Open.
            /// </summary>
            public Relaxx(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout, string address, int port, string password, string groupName)
                : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
            {
                client = new Client(address, port, password);
                this.groupName = groupName;
            }

            /// <summary>
            /// The order matters: connect, authenticate, subscribe to connection loss, resolve the
            /// group, register notification receivers, then let the base class finish opening.
            /// Connect and Authenticate are skipped when already done, which lets a reconnect reuse
            /// a live session. Open throws if the device has no authorization groups at all, or if
            /// a configured name matches none of them.
            /// </summary>
            protected override void Open(bool reconnect)
            {
                if (!client.IsConnected)
                    client.Connect();

                if (!client.IsAuthenticated)
                    client.Authenticate();

                client.ConnectionLost += Client_ConnectionLost;

                List<AuthorizationGroup> authorizationGroups = client.GetAuthorizationGroups();
                if (authorizationGroups.Count == 0)
                    throw new Exception("No authorization groups found!");

                if (groupName != null)
                {
                    // The name comparison ignores case. SingleOrDefault throws
                    // InvalidOperationException if two groups differ only by case, for example
                    // "Sauna" and "SAUNA".
                    this.group = authorizationGroups.SingleOrDefault(group => groupName.Equals(group.Name, StringComparison.OrdinalIgnoreCase));
                    if (this.group == null)
                        throw new Exception($"Authorization group '{groupName}' not found!");
                }
                else
                {
                    // Without a configured name, the first group in the device's order is used,
                    // and a warning is logged.
                    this.group = authorizationGroups.First();
                    logger.WarnFormat("No authorization group specified, using first one found! (name={0})", this.group.Name);
                }

                RegisterReceiver();

                base.Open(reconnect);
            }

            /// <summary>
            /// The base class is closed first. The ConnectionLost handler is then removed before
            /// disconnecting, so this deliberate disconnect does not reach OnConnectionLost through
            /// this class's handler.
            /// </summary>
            protected override void Close(bool reconnect)
            {
                base.Close(reconnect);

                client.ConnectionLost -= Client_ConnectionLost;
                if (client.IsConnected)
                    client.Disconnect();
            }

            /// <summary>
            /// Each check-in grants a six-hour window starting now. For example, a check-in at
            /// 14:00 gives tags valid until 20:00. Every authorization returned for the card is
            /// saved in the resolved group. A later check-in replaces existing tags through
            /// InsertOrReplace.
            /// </summary>
            public void OnCheckinEvent(CheckinEventCommand command)
            {
                var validFrom = Now;
                var validUntil = validFrom.Add(TimeSpan.FromHours(6));

                var identification = GetIdentification(command.CardNumber);
                foreach (var authorization in identification.Authorizations)
                {
                    logger.DebugFormat("Adding card '{0}' for record '{1}'", authorization.CardNumber, authorization.RecordId);
                    InsertOrReplace(ToAuthorizationTag(authorization, group, validFrom, validUntil));
                }
            }

            /// <summary>
            /// Check-out does not use the window. It deletes every device tag for each card number
            /// in the identification, whatever the tag's validity.
            /// </summary>
            public void OnCheckoutEvent(CheckoutEventCommand command)
            {
                var identification = GetIdentification(command.CardNumber);
                RemoveAll(identification.Authorizations);
            }

            #region Locker

            /// <summary>
            /// Synchronizes locker cards in three steps. It fetches the cards defined in the REST
            /// API and the device tags marked with KEY_LOCKER_CARD. It then saves each API card,
            /// removing matching tags from the fetched list. Whatever is still left in that list is
            /// deleted from the device.
            /// </summary>
            public void UpdateLockerCards()
            {
                var lockerCards = GetLockerCards();
                logger.TraceFormat("Received {0} locker cards", lockerCards.Count);

                //Get the current configuration
                var authorizationTags = client.GetAuthorizations(new Client.GetAuthorizationsRequest { MemberNumber = KEY_LOCKER_CARD });

                //Create or replace the authorizations from rest api
                lockerCards.ForEach((i, lockerCard) =>
                {
                    // Locker tags have no expiry. Their LastName is i + 1 as text, so i = 0
                    // becomes "1" and i = 2 becomes "3".
                    InsertOrReplace(new AuthorizationTag
                    {
                        RecordId = lockerCard.RecordId,
                        CardUID = lockerCard.CardNumber,
                        MemberNumber = KEY_LOCKER_CARD,
                        AuthorizationGroupRecordId = group.RecordId,
                        FirstName = Resources.Strings.AccessIdentificationLocker,
                        LastName = Convert.ToString(i + 1),
                        ValidFrom = Now,
                        ValidUntil = DateTime.MaxValue
                    });

                    // Removing matches here spares them from the deletion loop below. All fetched
                    // tags with the same CardUID are spared, not only the first.
                    authorizationTags.RemoveAll(authorizationTag => authorizationTag.CardUID == lockerCard.CardNumber);
                });

                //Delete the remaining authorizations because they are no longer defined by rest api
                authorizationTags.ForEach(authorizationTag =>
                {
                    // These tags carry the locker-card marker but their card number is no longer
                    // in the API list.
                    client.Remove(authorizationTag);
                });
            }

            /// <summary>
            /// Called on every Open. It maps each of the four notification types to its handler
            /// below.
            /// </summary>
            private void RegisterReceiver()
            {
                client.RegisterReceiver<Client.LockerEventNotification>(LORRIVEXRelaxx_LockerEvent);
                client.RegisterReceiver<Client.LockerActionFailedNotification>(LORRIVEXRelaxx_LockerActionFailed);
                client.RegisterReceiver<Client.LockerRequestRejectedNotification>(LORRIVEXRelaxx_LockerLockerRequestRejected);
                client.RegisterReceiver<Client.ControlChannelConnectionChangedNotification>(LORRIVEXRelaxx_ControlChannelConnectionChanged);
            }

            /// <summary>
            /// Reads the lockers in use for the card, turns them into locker segments or an error,
            /// and sends the result. The Wait() blocks the caller until sending has finished.
            /// Errors passed to the callback are each logged.
            /// </summary>
            public void ReadLockerInfo(LockerInfoCommand command)
            {
                var result = new ReadLockerInfoEventDto
                {
                    CommandId = command.Id,
                    CardNumber = command.CardNumber
                };

                // An exception while reading lockers is handled by logging it, and null is the
                // fallback given to Get. That null is then reported as invalid locker info.
                var lockersInUse = Try.Of(() => client.GetLockersInUse(command.CardNumber)).Handle<Exception>(ex => logger.Error("Error reading lockers!", ex)).Get(null);
                // The boolean result is not needed here, because any problem is recorded on result
                // through AddError.
                PrepareReadLockerInfoEventDto(result, lockersInUse);
                SendEventAsync(result, ex => ex.ForEach(e => logger.Error(e.Message))).Wait();
            }

            /// <summary>
            /// Relaxx only supports reading locker info. Write and reset requests always throw.
            /// </summary>
            public void WriteLockerInfo(LockerInfoCommand command)
            {
                throw new NotSupportedException("Not supported by the LORRIVEX Relaxx");
            }

            public void ResetLockerInfo(LockerInfoCommand command)
            {
                throw new NotSupportedException("Not supported by the LORRIVEX Relaxx");
            }

            /// <summary>
            /// Returns false with an error in three cases. A null list gives invalid info. Any
            /// locker number that is not a ushort (0 to 65535), such as "A12" or "70000", gives
            /// invalid info. An empty list gives "not used". On the first bad number the method
            /// returns immediately, and segments built so far are discarded. For example, ["3",
            /// "12"] yields two segments, while ["3", "x"] yields none and an error.
            /// </summary>
            private bool PrepareReadLockerInfoEventDto(ReadLockerInfoEventDto result, List<Locker> lockersInUse)
            {
                if (lockersInUse == null)
                {
                    result.AddError("errormessage.device.invalid.locker.info");
                    return false;
                }

                var lockerSegments = new List<LockerInfoSegmentDto>();
                foreach (var locker in lockersInUse)
                {
                    ushort lockerNumber;
                    if (!ushort.TryParse(locker.Number, out lockerNumber))
                    {
                        result.AddError("errormessage.device.invalid.locker.info");
                        return false;
                    }

                    lockerSegments.Add(new LockerInfoSegmentDto
                    {
                        Name = locker.LockerGroupName,
                        LockerNumber = lockerNumber,
                        LockerState = locker.IsLocked ? API.LockerState.Closed : API.LockerState.Open
                    });
                }

                if (!lockerSegments.Any())
                {
                    result.AddError("errormessage.device.locker.not.used");
                    return false;
                }

                result.LockerSegments = lockerSegments;
                return true;
            }
            #endregion

            /// <summary>
            /// Forwards the client's connection loss to the base device handling.
            /// </summary>
            private void Client_ConnectionLost(object sender, EventArgs e)
            {
                OnConnectionLost();
            }

            /// <summary>
            /// Runs as async void, so exceptions after the first await are not seen by the client
            /// that raised the notification. In the log format, {1} and {2} are the previous and
            /// current state and {0} is the channel. The message arguments go in the order channel,
            /// previous, current, all as strings.
            /// </summary>
            private async void LORRIVEXRelaxx_ControlChannelConnectionChanged(Client.ControlChannelConnectionChangedNotification notification)
            {
                logger.WarnFormat("Connection status changed from '{1}' to '{2}' for control channel '{0}'", notification.ChannelId, notification.PreviousState, notification.CurrentState);
                await SendEventAsync(new DeviceEventLogDto
                {
                    Level = DeviceEventLogLevel.Warn,
                    Source = DeviceEventLogSource.DeviceManager,
                    MessageCode = "device.event.log.locker.control.channel.connection.changed",
                    MessageArgs = new object[] { notification.ChannelId.ToString(), notification.PreviousState.ToString(), notification.CurrentState.ToString() }
                }, ex => ex.ForEach(e => logger.Error(e.Message)));
            }

            /// <summary>
            /// Only Opened and Closed events are forwarded as Info log entries. Every other event
            /// type is only written to the debug log.
            /// </summary>
            private async void LORRIVEXRelaxx_LockerEvent(Client.LockerEventNotification notification)
            {
                logger.DebugFormat("Received locker event '{0}' for card '{1}' and locker number '{2}' from group '{3}'", notification.Type, notification.CardNumber, notification.Locker.Number, notification.Locker.LockerGroupName);

                if (notification.Type == LockerEventType.Opened || notification.Type == LockerEventType.Closed)
                {
                    await SendEventAsync(new DeviceEventLogDto
                    {
                        Level = DeviceEventLogLevel.Info,
                        Source = DeviceEventLogSource.DeviceManager,
                        MessageCode = notification.Type == LockerEventType.Opened ? "device.event.log.locker.opened" : "device.event.log.locker.closed",
                        MessageArgs = new object[] { notification.Locker.Number, notification.CardNumber, notification.Locker.LockerGroupName },
                        CardNumber = notification.CardNumber
                    }, ex => ex.ForEach(e => logger.Error(e.Message)));
                }
            }

            /// <summary>
            /// Failed actions are logged at Fatal level. The debug line names the card when there
            /// is one and otherwise the user. The message code and arguments are filled in by
            /// PrepareDeviceEventLogDto.
            /// </summary>
            private async void LORRIVEXRelaxx_LockerActionFailed(Client.LockerActionFailedNotification notification)
            {
                if (!String.IsNullOrEmpty(notification.CardNumber))
                {
                    logger.DebugFormat("Received failed action '{0}' for card '{1}' and locker number '{2}' from group '{3}'", notification.Action, notification.CardNumber, notification.Locker.Number, notification.Locker.LockerGroupName);
                }
                else
                {
                    logger.DebugFormat("Received failed action '{0}' for user '{1}' and locker number '{2}' from group '{3}'", notification.Action, notification.User, notification.Locker.Number, notification.Locker.LockerGroupName);
                }

                var result = new DeviceEventLogDto
                {
                    Level = DeviceEventLogLevel.Fatal,
                    Source = DeviceEventLogSource.DeviceManager,
                    CardNumber = notification.CardNumber
                };

                PrepareDeviceEventLogDto(result, notification);
                await SendEventAsync(result, ex => ex.ForEach(e => logger.Error(e.Message)));
            }

            /// <summary>
            /// A rejected Open request maps to the open code, and every other request type maps to
            /// the close code. AdditionalInformation is always included as the third argument, even
            /// when it is empty.
            /// </summary>
            private async void LORRIVEXRelaxx_LockerLockerRequestRejected(Client.LockerRequestRejectedNotification notification)
            {
                logger.DebugFormat("Received rejected event '{0}' for card '{1}' and locker number '{2}' from group '{3}'", notification.Type, notification.CardNumber, notification.Locker.Number, notification.Locker.LockerGroupName);
                if (!String.IsNullOrEmpty(notification.AdditionalInformation))
                {
                    logger.Debug("Reason: " + notification.AdditionalInformation);
                }

                await SendEventAsync(new DeviceEventLogDto
                {
                    Level = DeviceEventLogLevel.Warn,
                    Source = DeviceEventLogSource.DeviceManager,
                    MessageCode = notification.Type == LockerRequestType.Open ? "device.event.log.locker.rejected.open" : "device.event.log.locker.rejected.close",
                    MessageArgs = new object[] { notification.Locker.Number, notification.CardNumber, notification.AdditionalInformation, notification.Locker.LockerGroupName },
                    CardNumber = notification.CardNumber
                }, ex => ex.ForEach(e => logger.Error(e.Message)));
            }
            /// <summary>
            /// GET request scoped to this device through the deviceId query parameter. The result
            /// is the full list of locker cards that UpdateLockerCards treats as authoritative.
            /// </summary>
            private List<AuthorizationDto> GetLockerCards()
            {
                var request = CreateRequest("/rest-api/device/lorrivex/relaxx/lockercards", RestSharp.Method.GET);
                request.AddQueryParameter("deviceId", Id.ToString());
                return Execute<List<AuthorizationDto>>(request);
            }

            /// <summary>
            /// Resolves a card number through the REST API. Its Authorizations list drives both
            /// check-in and check-out.
            /// </summary>
            private CardIdentificationResponseDto GetIdentification(string cardNumber)
            {
                return Execute<CardIdentificationResponseDto>(CreateRequest(new CardIdentificationRequestDto { CardInformation = cardNumber }));
            }

            #region Helper

            /// <summary>
            /// Appends a suffix to a MessageCode that must already be set, and adds the matching
            /// origin argument. For example, "device.event.log.locker.action.failed.open" with card
            /// "123" becomes "...failed.open.card" and adds "123". Without a card number, it
            /// becomes ".user" and adds the user.
            /// </summary>
            private void AppendOrigin(DeviceEventLogDto result, Client.LockerActionFailedNotification notification, List<object> messageArgs)
            {
                if (!String.IsNullOrEmpty(notification.CardNumber))
                {
                    result.MessageCode += ".card";
                    messageArgs.Add(notification.CardNumber);
                }
                else
                {
                    result.MessageCode += ".user";
                    messageArgs.Add(notification.User);
                }
            }

            /// <summary>
            /// The save is retried through the retry policy. If it fails with an exception whose
            /// message contains "Data carrier is not unique" (ignoring case), every existing tag
            /// for the same CardUID is removed before the next attempt. This lets a card that is
            /// saved again replace the old tags. Exceptions with other messages do not match this
            /// condition.
            /// </summary>
            private void InsertOrReplace(AuthorizationTag authorizationTag)
            {
                new RetryPolicy.Builder().Handle<Exception>(ex => ex.Message.Contains("Data carrier is not unique", StringComparison.OrdinalIgnoreCase), ex =>
                    RemoveAll(authorizationTag.CardUID)
                ).Retry(() =>
                    client.Save(authorizationTag)
                );
            }

            /// <summary>
            /// An empty or null card number is skipped with a warning instead of querying the
            /// device with it. Otherwise every tag the device returns for the card is removed, one
            /// request per tag.
            /// </summary>
            private void RemoveAll(string cardNumber)
            {
                if (String.IsNullOrEmpty(cardNumber))
                {
                    logger.Warn("Unable to remove records for an empty card number, skipping!");
                    return;
                }

                logger.DebugFormat("Removing old records for card '{0}'", cardNumber);
                foreach (var authorizationTag in client.GetAuthorizations(new Client.GetAuthorizationsRequest { CardNumber = cardNumber }))
                {
                    logger.DebugFormat("Removing record '{0}'", authorizationTag.RecordId);
                    client.Remove(authorizationTag);
                }
            }

            /// <summary>
            /// Deduplicates by card number, so a card shared by several authorizations is queried
            /// and cleared only once.
            /// </summary>
            private void RemoveAll(IEnumerable<AuthorizationDto> authorizations)
            {
                foreach (var authorization in authorizations.Distinct(authorization => authorization.CardNumber))
                {
                    RemoveAll(authorization.CardNumber);
                }
            }

            /// <summary>
            /// The arguments always start with the locker number and end with the group name. For
            /// Open and Close, the middle argument is the card or the user, chosen by AppendOrigin.
            /// Every other listed action uses the user. For example, Open by card "123" on locker
            /// "7" in group "A" gives code "...failed.open.card" and arguments ["7", "123", "A"].
            /// An action not listed leaves MessageCode as the caller set it, and
            /// LORRIVEXRelaxx_LockerActionFailed sets none; its arguments are then just [number,
            /// group].
            /// </summary>
            private void PrepareDeviceEventLogDto(DeviceEventLogDto result, Client.LockerActionFailedNotification notification)
            {
                List<object> messageArgs = new List<object>();
                messageArgs.Add(notification.Locker.Number);
                switch (notification.Action)
                {
                    case LockerAction.Open:
                        result.MessageCode = "device.event.log.locker.action.failed.open";
                        AppendOrigin(result, notification, messageArgs);
                        break;

                    case LockerAction.Close:
                        result.MessageCode = "device.event.log.locker.action.failed.close";
                        AppendOrigin(result, notification, messageArgs);
                        break;

                    case LockerAction.Enable:
                        result.MessageCode = "device.event.log.locker.action.failed.enable";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.Disable:
                        result.MessageCode = "device.event.log.locker.action.failed.disable";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.QuitAlarm:
                        result.MessageCode = "device.event.log.locker.action.failed.alarm.quit";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.Delete:
                        result.MessageCode = "device.event.log.locker.action.failed.delete";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.SolveConflict:
                        result.MessageCode = "device.event.log.locker.action.failed.solve.conflict";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.GetLatestActions:
                        result.MessageCode = "device.event.log.locker.action.failed.latest.actions.retrieve";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.SetMaintenanceState:
                        result.MessageCode = "device.event.log.locker.action.failed.maintenance.state.enable";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.RevertMaintenanceState:
                        result.MessageCode = "device.event.log.locker.action.failed.maintenance.state.disable";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.CancelAlarmAndEnableLocker:
                        result.MessageCode = "device.event.log.locker.action.failed.alarm.cancel";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.SetReservedState:
                        result.MessageCode = "device.event.log.locker.action.failed.reserved.state.enable";
                        messageArgs.Add(notification.User);
                        break;

                    case LockerAction.RevertReservedState:
                        result.MessageCode = "device.event.log.locker.action.failed.reserved.state.disable";
                        messageArgs.Add(notification.User);
                        break;
                }
                messageArgs.Add(notification.Locker.LockerGroupName);
                result.MessageArgs = messageArgs.ToArray();
            }

            /// <summary>
            /// Null first and last names become empty strings, while the comment is copied as is.
            /// The tag is linked to the given group through its RecordId, and the caller chooses
            /// the validity window.
            /// </summary>
            private static AuthorizationTag ToAuthorizationTag(AuthorizationDto identification, AuthorizationGroup group, DateTime validFrom, DateTime validUntil)
            {
                return new AuthorizationTag
                {
                    RecordId = identification.RecordId,
                    CardUID = identification.CardNumber,
                    MemberNumber = identification.CustomerNumber,
                    FirstName = identification.FirstName ?? "",
                    LastName = identification.LastName ?? "",
                    ValidFrom = validFrom,
                    ValidUntil = validUntil,
                    AuthorizationGroupRecordId = group.RecordId,
                    Comments = identification.Comment
                };
            }


            #endregion
        }
        #endregion

    }
}
