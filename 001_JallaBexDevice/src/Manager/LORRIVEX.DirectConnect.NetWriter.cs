/*
 * Card handling for the NetWriter device is done here: a detected card's number is resolved, the
 * lock state of each configured locker segment is derived from the card data, and the card is
 * posted for identification before green or red LED and beep feedback. Locker info for a card is
 * checked against the card currently on the reader and turned into segment DTOs. Static builders
 * produce the auto-read configuration tree and the open request that registers the device with the
 * client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Rest;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            public partial class NetWriter : NW, IInitializingDevice, ILockerInfoDevice
            {
                /// <summary>
                /// Maps the configuration Id of each segment marked PreventCheckoutWhenLocked to a
                /// locker state; a segment that cannot be read maps to null. For example,
                /// configured segments 10 (SegmentId 1) and 11 (SegmentId 2) with card data holding
                /// only a locked SegmentId 1 give {10: Closed, 11: null}.
                /// </summary>
                private Dictionary<long, LockerState?> GetLockerStates(CardDetectedNotification notification)
                {
                    var lockerStates = new Dictionary<long, LockerState?>();

                    // With no transponder configuration, or no segment that prevents checkout when
                    // locked, the map comes back empty.
                    var config = transponderConfiguration?.Segments
                        .Where(c => c.PreventCheckoutWhenLocked).ToList();

                    if (config != null && config.Any())
                    {
                        var lockerSegments = new List<NetWriterLockerInfo>();
                        // Card data from the notification is preferred; the device is read only
                        // when it is null. Copying into a new list lets matches be removed without
                        // touching the notification.
                        lockerSegments.AddRange(notification.CardData ?? GetLockerSegments());

                        foreach (var segment in config)
                        {
                            try
                            {
                                if (segment.Type != DeviceDataCarrierSegmentType.LockerSegmentPelnorex)
                                {
                                    throw new InvalidOperationException("Unsupported segment type!");
                                }

                                var segmentId = segment.GetValue<uint>("SegmentId");
                                // SingleOrDefault throws when two entries share the SegmentId;
                                // that throw is caught below and the segment maps to null.
                                var lockerSegment = lockerSegments.SingleOrDefault(s => s.SegmentId == segmentId);

                                if (lockerSegment == null)
                                {
                                    throw new Exception($"Locker segment not found! (id={segmentId})");
                                }

                                lockerStates.Add(segment.Id, lockerSegment.IsLocked ? LockerState.Closed : LockerState.Open);

                                // Removing the match keeps it from satisfying a later configured
                                // segment with the same SegmentId.
                                lockerSegments.Remove(lockerSegment);
                            }
                            catch (Exception ex)
                            {
                                logger.Error($"Error reading locker segment (id={segment.Id})", ex);
                    
                                lockerStates.Add(segment.Id, null);
                            }
                        }
                    }

                    return lockerStates;
                }

                /// <summary>
                /// Fills result for a locker-info reply and returns false after adding an error
                /// code at the first failed check: wrong or missing card, no locker data, or no
                /// segments.
                /// </summary>
                private bool PrepareReadLockerInfoEventDto(ReadLockerInfoEventDto result, List<NetWriterLockerInfo> lockerSegments)
                {
                    try
                    {
                        // The expected number must already be in the converted form produced by
                        // ConvertCardNumber, since ValidateCard compares converted text.
                        ValidateCard(result.CardNumber);
                    }
                    catch (ErrorResponseException ex)
                    {
                        result.AddError(ex.Code);

                        return false;
                    }

                    if (lockerSegments == null)
                    {
                        result.AddError("errormessage.device.invalid.locker.info");

                        return false;
                    }

                    // Only the first segment with a nonzero battery status is reported, and its
                    // status is reset to 0 on the shared segment object.
                    if (lockerSegments.Any(segment => segment.BatteryStatus != 0))
                    {
                        var batteryWarningSegment = lockerSegments.First(segment => segment.BatteryStatus != 0);

                        result.BatteryWarningForLockerNumber = (ushort)batteryWarningSegment.LockerNumber;
                        batteryWarningSegment.BatteryStatus = 0;
                    }

                    var segments = new List<LockerInfoSegmentDto>();

                    foreach (var segment in lockerSegments)
                    {
                        // Each segment is named by its SegmentId as text; the locker number is
                        // narrowed to ushort.
                        segments.Add(new LockerInfoSegmentDto
                        {
                            Name = $"{segment.SegmentId}",
                            LockerNumber = (ushort)segment.LockerNumber,
                            LockerState = segment.IsLocked ? LockerState.Closed : LockerState.Open,
                            ExpirationDate = segment.ValidTo
                        });
                    }
                   
                    // Reached with an empty but non-null list, which is reported as an unused
                    // locker.
                    if (!segments.Any())
                    {
                        result.AddError("errormessage.device.locker.not.used");
                        return false;
                    }
                    result.LockerSegments = segments;
                    return true;
                }

                /// <summary>
                /// Null or empty input gives null; any other number goes through BigEndianConverter
                /// with the device's leadingZeros setting.
                /// </summary>
                private string ConvertCardNumber(string cardNumber)
                {
                    if (string.IsNullOrEmpty(cardNumber))
                    {
                        return null;
                    }

                    return BigEndianConverter.ToDecimalString(cardNumber, leadingZeros);
                }

                /// <summary>
                /// Builds three boolean items in a fixed order, where index i stands for SegmentId
                /// i + 1; autoRead comes out true if any of them is configured. For example,
                /// configurations holding only SegmentId 2 give Locker 1 "False", Locker 2 "True",
                /// Third Party "False", and autoRead true.
                /// </summary>
                private static List<ConfigurationItem> CreateAutoReadSegments(List<DeviceDataCarrierSegmentDto> segmentConfigurations, out bool autoRead)
                {
                    if (segmentConfigurations == null) throw new ArgumentNullException(nameof(segmentConfigurations));
                    var segmentNames = new[] { "Locker 1", "Locker 2", "Third Party" };
                    var segments = new ConfigurationItem[segmentNames.Length];

                    autoRead = false;

                    for (var index = 0; index < segmentNames.Length; index++)
                    {
                        var segmentId = index + 1;
                        // SingleOrDefault throws if two configurations share a SegmentId.
                        var create = segmentConfigurations.SingleOrDefault(config => config.GetValue<uint>("SegmentId") == segmentId) != null;

                        if (create)
                        {
                            autoRead = true;
                        }

                        segments[index] = new ConfigurationItem
                        {
                            Name = segmentNames[index],
                            MinValue = "",
                            MaxValue = "",
                            DefaultValue = "",
                            ValueType = "BOOLEAN",
                            Value = Convert.ToString(create),
                            IsReadOnly = false,
                            IsGroup = false
                        };
                    }

                    return segments.ToList();
                }

                /// <summary>
                /// Nests the autoRead flag and the segment items under Configuration, Application
                /// and General; bool values are written as "True" or "False".
                /// </summary>
                private static ConfigurationItem CreateConfiguration(List<ConfigurationItem> autoReadSegments, bool autoRead)
                {
                    return new ConfigurationItem
                    {
                        Name = "Configuration",
                        IsGroup = true,
                        SubItems = new List<ConfigurationItem>
                        {
                            new ConfigurationItem
                            {
                                Name = "Application",
                                IsGroup = true,
                                SubItems = new List<ConfigurationItem>
                                {
                                    new ConfigurationItem
                                    {
                                        Name = "General",
                                        IsGroup = true,
                                        SubItems = new List<ConfigurationItem>
                                        {
                                            new ConfigurationItem
                                            {
                                                Name = "Enable Card Autoread",
                                                MinValue = "",
                                                MaxValue = "",
                                                DefaultValue = "",
                                                ValueType = "BOOLEAN",
                                                Value = Convert.ToString(autoRead),
                                                IsReadOnly = false,
                                                IsGroup = false
                                            },
                                            new ConfigurationItem
                                            {
                                                Name = "Autoread Segment",
                                                IsGroup = true,
                                                SubItems = autoReadSegments
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    };
                }

                /// <summary>
                /// The site key is set as MasterKey only when it is non-empty; otherwise the
                /// request leaves MasterKey unset.
                /// </summary>
                private static BaseDeviceClientRequest CreateOpenRequest(string uniqueDeviceId, string address, uint port, string siteKey)
                {
                    var openRequest = new DC.AddNetWriterDeviceRequest
                    {
                        UniqueDeviceId = uniqueDeviceId,
                        DeviceType = LORRIVEXDeviceType.LORRIVEXNetWriter,
                        RemoteLocation = address,
                        TcpPort = port
                    };

                    if (!string.IsNullOrEmpty(siteKey))
                    {
                        openRequest.MasterKey = siteKey;
                    }

                    return openRequest;
                }

                /// <summary>
                /// Green LED with a duration argument of 500 and, when beeping is enabled, a short
                /// beep of 100.
                /// </summary>
                private void SignalSuccess()
                {
                    SendSignal<SetLEDOnWithDurationRequest>(Color.Green, 500);

                    if (shouldBeep)
                    {
                        SendSignal<SetBeepOnWithDurationRequest>(100);
                    }
                }

                /// <summary>
                /// Red LED with a duration argument of 2500 and a longer beep of 500, so failure is
                /// easy to tell from success.
                /// </summary>
                private void SignalFailure()
                {
                    SendSignal<SetLEDOnWithDurationRequest>(Color.Red, 2500);

                    if (shouldBeep)
                    {
                        SendSignal<SetBeepOnWithDurationRequest>(500);
                    }
                }

                /// <summary>
                /// Reads the card currently on the reader and compares its converted number with
                /// the expected one; both an empty reader and a different card raise the same error
                /// code.
                /// </summary>
                private void ValidateCard(string expectedNumber)
                {
                    var card = ConvertCardNumber(GetCardUniqueNumber());

                    if (string.IsNullOrEmpty(card))
                    {
                        throw new ErrorResponseException("No card on reader!", "errormessage.device.invalid.card.number");
                    }
                    if (card != expectedNumber)
                    {
                        throw new ErrorResponseException("Wrong card on reader!", "errormessage.device.invalid.card.number");
                    }
                }

                /// <summary>
                /// A number in the notification is used as is; otherwise the reader is queried. Any
                /// failure here is logged and signalled as failure instead of propagating.
                /// </summary>
                private void LORRIVEXNetWriter_CardDetected(CardDetectedNotification e)
                {
                    try
                    {
                        var number = string.IsNullOrEmpty(e.CardNumber) ? GetCardUniqueNumber() : e.CardNumber;

                        if (string.IsNullOrEmpty(number))
                        {
                            throw new Exception("Error reading card number!");
                        }

                        OnCardNumberDetected(number, GetLockerStates(e));
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error detecting card!", ex);
                        SignalFailure();
                    }
                }

                /// <summary>
                /// Posts the converted number and locker states for identification and blocks until
                /// the reply, then signals the result.
                /// </summary>
                private void OnCardNumberDetected(string number, Dictionary<long, LockerState?> lockerStates)
                {
                    var card = ConvertCardNumber(number);

                    logger.DebugFormat("Card detected: '{0}'", card);

                    // The callbacks set this flag; it is read only after Wait, once one of them
                    // has run.
                    var isAuthorized = false;
                    SendEventAsync(new CardIdentificationRequestDto
                    {
                        CardInformation = card,
                        CardType = CardType.Number,
                        LockerStates = lockerStates
                    }, (response) =>
                    {
                        isAuthorized = true;
                    }, (errors) =>
                    {
                        // On error, authorization falls back to emergency mode only when those
                        // errors qualify for it; otherwise the card is refused.
                        isAuthorized = IsHandledByEmergencyMode(errors) ? HandleEmergencyMode() : false;

                        errors.ForEach((e) =>
                        {
                            logger.Error(e.Message);
                        });
                    }).Wait();

                    // While locker info is being written, no LED or beep feedback is given here.
                    if (!writeLockerInfo)
                    {
                        if (isAuthorized)
                        {
                            SignalSuccess();
                        }
                        else
                        {
                            SignalFailure();
                        }
                    }
                }

                [DataContract]
                private class CardIdentificationRequestDto : CardIdentificationEventDto
                {
                    /// <summary>
                    /// The REST path the identification event is posted to.
                    /// </summary>
                    public override string Url { get { return "/rest-api/device/lorrivex/writer/identification"; } }
                }

                [DataContract]
                private class ReadLockerInfoEventDto : LockerInfoEventDto
                {
                    /// <summary>
                    /// The REST path locker-info events are posted to.
                    /// </summary>
                    public override string Url { get { return "/rest-api/device/lorrivex/writer/lockerinfo"; } }
                }
            }
        }
    }
}
