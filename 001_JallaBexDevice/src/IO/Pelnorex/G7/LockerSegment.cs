/*
 * Describes a locker segment read from JSON: locker and segment numbers, FID values, battery and
 * use counters, card type, a validity window, first and last use times, and lock flags. It shares
 * the Pelnorex locker segment type constant with BaseLockerInfo. Several C# names differ from the
 * wire names: ValidUntil fills ValidTo, TimeStampFirstUse fills FirstUse, UseCounter fills
 * UseCount, and CheckUseTime fills CheckMaxUsingTimePeriod.
 */
using System;
using Newtonsoft.Json;
using JallaBex.Device.API;

namespace JallaBex.Device.IO.Pelnorex.G7 {
    public class LockerSegment : BaseSegment {
        public const DeviceDataCarrierSegmentType Type = DeviceDataCarrierSegmentType.LockerSegmentPelnorex;
        [JsonProperty(PropertyName = "LockerSegmentNumber")]
        public uint SegmentId { get; set; }

        [JsonProperty(PropertyName = "FID")]
        public uint Fid { get; set; }

        [JsonProperty(PropertyName = "LockerNumber")]
        public uint LockerNumber { get; set; }

        [JsonProperty(PropertyName = "BatteryInfo")]
        public uint BatteryStatus { get; set; }

        [JsonProperty(PropertyName = "SubFID")]
        public byte SubFid { get; set; }

        [JsonProperty(PropertyName = "UseCounter")]
        public uint UseCount { get; set; }

        [JsonProperty(PropertyName = "Index")]
        public byte Index { get; set; }

        /// <summary>
        /// CardType goes through JsonEnumTypeConverter with the Value option, while PinSegment uses
        /// the same converter with the String option.
        /// </summary>
        [JsonProperty(PropertyName = "CardType"), JsonConverter(typeof(JsonEnumTypeConverter), JsonEnumType.Value)]
        public MifareCardType CardType { get; set; }

        [JsonProperty(PropertyName = "ValidFrom")]
        public DateTime ValidFrom { get; set; }

        [JsonProperty(PropertyName = "ValidUntil")]
        public DateTime ValidTo { get; set; }

        [JsonProperty(PropertyName = "TimeStampFirstUse")]
        public DateTime FirstUse { get; set; }

        [JsonProperty(PropertyName = "TimeStampLastUse")]
        public DateTime LastUse { get; set; }

        [JsonProperty(PropertyName = "Locked")]
        public bool IsLocked { get; set; }

        [JsonProperty(PropertyName = "WasLocked")]
        public bool WasLocked { get; set; }

        [JsonProperty(PropertyName = "Disabled")]
        public bool IsDisabled { get; set; }

        [JsonProperty(PropertyName = "CheckUseTime")]
        public bool CheckMaxUsingTimePeriod { get; set; }
    }
}
