/*
 * Base class for time-based benefit devices, holding the pre and post active times and the online
 * price options passed to its constructor. Registration adds identification and action-started
 * receivers filtered by device id, and Initialize simply runs the subclass's UpdateBenefits.
 * GetBenefit caches the price fetched from the backend and fetches again only when the caller's
 * last-modified time is newer than the cached one.
 */
using Newtonsoft.Json;
using RestSharp;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Events;
using System;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            public abstract partial class Time : FL, IBenefitDevice, IInitializingDevice
            {
                /// <summary>
                /// Cache shared by all GetBenefit calls. It stays null until the first fetch.
                /// </summary>
                protected BenefitResponseDto benefit = null;
                protected readonly TimeSpan? preActiveTime;
                protected readonly TimeSpan? postActiveTime;
                protected readonly bool useOnlinePrice;
                protected readonly bool showPrice;

                protected Time(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, TimeSpan? preActiveTime, TimeSpan? postActiveTime, int requestTimeout, bool useOnlinePrice, bool showPrice)
                    : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
                {
                    this.preActiveTime = preActiveTime;
                    this.postActiveTime = postActiveTime;
                    this.useOnlinePrice = useOnlinePrice;
                    this.showPrice = showPrice;
                }

                protected override void RegisterReceiver(string uniqueDeviceId)
                {
                    base.RegisterReceiver(uniqueDeviceId);
                    RegisterReceiver<CardIdentificationRequest>(LORRIVEXTime_CardIdentificationRequested, (e => e.UniqueDeviceId == uniqueDeviceId));
                    RegisterReceiver<ActionStartedNotification>(LORRIVEXTime_ActionStarted, (e => e.UniqueDeviceId == uniqueDeviceId));
                }

                public virtual bool Initialize(Command command)
                {
                    return UpdateBenefits(command);
                }

                public abstract bool UpdateBenefits(Command command);

                /// <summary>
                /// Builds the request that adds this device to the client as a LORRIVEXTime device
                /// at the given address and TCP port.
                /// </summary>
                protected static DC.AddFunlineDeviceRequest CreateOpenRequest(string uniqueDeviceId, string address, uint port)
                {
                    return new DC.AddFunlineDeviceRequest()
                    {
                        UniqueDeviceId = uniqueDeviceId,
                        DeviceType = JallaBex.Device.IO.Pelnorex.DirectConnect.LORRIVEXDeviceType.LORRIVEXTime,
                        RemoteLocation = address,
                        TcpPort = port
                    };
                }

                /// <summary>
                /// Returns the cached benefit when lastModified is not newer than the cached time:
                /// with a cache stamped 10:00, a call with 10:00 returns the cache and a call with
                /// 10:05 fetches again. A null argument, or a cache whose LastModified is null,
                /// always triggers a fetch. The fetched object is stamped with the argument, not
                /// with a time from the backend.
                /// </summary>
                protected BenefitResponseDto GetBenefit(DateTime? lastModified)
                {
                    // If last modified is unchanged then avoid re-downloading the price.
                    if (benefit != null && lastModified != null && lastModified <= benefit.LastModified)
                    {
                        return benefit;
                    }

                    var request = CreateRequest("/rest-api/device/lorrivex/time/price", Method.GET);
                    request.AddQueryParameter("deviceId", Id.ToString());
                    benefit = Execute<BenefitResponseDto>(request);
                    benefit.LastModified = lastModified;
                    return benefit;
                }

                /// <summary>
                /// The default uses decimal.ToString with the current culture, so 2.50m prints as
                /// "2.50" or "2,50" depending on the culture. Subclasses can override it.
                /// </summary>
                protected virtual String FormatOnlinePrice(Decimal price)
                {
                    return price.ToString();
                }
            }
        }
    }
}
