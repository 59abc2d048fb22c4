/*
 * Turns scanned card numbers, QR codes and PINs into identification requests for the server and
 * reports whether each was accepted. Derived readers call one of the protected detection methods,
 * and each of them funnels into OnCardIdentification. That method builds the request, sends it and
 * blocks until the success or error callback has run. The empty Start satisfies ClientDevice, so
 * subclasses need not supply one.
 */
using RestSharp;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.Manager
{
    public abstract class CardNumberDevice : ClientDevice
    {
        /// <summary>
        /// Set once at construction; the shorter constructor passes false.
        /// </summary>
        protected readonly bool leadingZeros;

        #region Konstruktor

        public CardNumberDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout)
            : this(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, false)
        {
        }

        public CardNumberDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
            : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
        {
            this.leadingZeros = leadingZeros;
        }

        #endregion Konstruktor

        #region Methoden

        protected override void Start(bool reconnect)
        {
        }

        #region Identification

        protected bool OnCardNumberDetected(string number)
        {
            return OnCardNumberDetected(number, null);
        }

        protected bool OnCardNumberDetected(string number, Dictionary<long, LockerState?> lockerStates)
        {
            return OnCardIdentification(number, CardType.Number, lockerStates);
        }

        protected bool OnQrcodeDetected(string content)
        {
            return OnCardIdentification(content, CardType.Qrcode, null);
        }

        protected bool OnPinDetected(string content)
        {
            return OnCardIdentification(content, CardType.Pin, null);
        }

        /// <summary>
        /// Returns true when the server answered without errors. On errors it logs each message and
        /// returns HandleEmergencyMode's result, but only if IsHandledByEmergencyMode accepts those
        /// errors; otherwise it returns false. lockerStates is attached only when it is not null,
        /// so the overloads without locker states send no locker data.
        /// </summary>
        private bool OnCardIdentification(string cardInformation, CardType cardType, Dictionary<long, LockerState?> lockerStates)
        {
            var eventDto = new CardIdentificationRequestDto() { CardInformation = cardInformation, CardType = cardType };

            logger.DebugFormat("Requested identification for card '{0}'", eventDto.ToString());

            if (lockerStates != null)
            {
                eventDto.LockerStates = lockerStates;
            }

            bool requestResult = false;

            // Wait blocks the calling thread until the request finishes, so requestResult holds
            // the callback's value when it is returned; it stays false if neither callback runs.
            SendEventAsync(eventDto,
                (response) =>
                {
                    requestResult = true;
                },
                (errors) =>
                {
                    errors.ForEach((e) => logger.Error(e.Message));
                    requestResult = IsHandledByEmergencyMode(errors) ? HandleEmergencyMode() : false;
                }
            ).Wait();

            return requestResult;
        }

        [DataContract]
        private class CardIdentificationRequestDto : CardIdentificationEventDto
        {
            /// <summary>
            /// Endpoint path this identification request is sent to.
            /// </summary>
            public override string Url => "/rest-api/device/cardreader/identification";
        }

        #endregion Identification

        #region ReadLockerInfo
        /// <summary>
        /// Protected so derived readers can send locker info to its own endpoint; the sealed Url
        /// stops further overrides of that path.
        /// </summary>
        [DataContract]
        protected sealed class ReadLockerInfoEventDto : LockerInfoEventDto
        {
            public sealed override string Url => "/rest-api/device/cardreader/lockerinfo";
        }

        #endregion ReadLockerInfo


        #endregion Methoden
    }
}
