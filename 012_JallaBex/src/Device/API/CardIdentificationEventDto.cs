/*
 * Carries a card-read event from a device: the raw card data, its card type and a map from long
 * keys to nullable locker states, all serialized under camel-case contract names. ToString gives a
 * short label for the card and pulls an identifier out of JSON QR payloads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using JallaBex.Support;

namespace JallaBex.Device.API
{
    [DataContract]
    public abstract class CardIdentificationEventDto : DeviceEventDto
    {
        [DataMember(Name = "cardInformation")]
        public string CardInformation { get; set; }

        [DataMember(Name = "cardType")]
        public CardType CardType { get; set; }

        [DataMember(Name = "lockerStates")]
        public Dictionary<long, LockerState?> LockerStates { get; set; }

        public override string ToString()
        {
            if (CardType == CardType.Qrcode && CardInformation.StartsWith("{"))
            {
                JObject json = JObject.Parse(CardInformation);
                string uuid;
                string code;
                // The uuid key wins over code. If neither is present, control falls through, so a
                // JSON QR code without these keys prints as its whole JSON text.
                if(json.TryGetValue("uuid", out uuid))
                {
                    return uuid;
                }
                if(json.TryGetValue("code", out code))
                {
                    return code;
                }
            }
            return CardInformation;
        }
    }
}
