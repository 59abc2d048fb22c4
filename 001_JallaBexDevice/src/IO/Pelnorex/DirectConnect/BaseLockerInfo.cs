/*
 * Holds the locker state of a data carrier segment: expiry, first and last use, two locker slots
 * and a battery status. Each value lives in a private field that carries the JSON name, and every
 * setter routes through SetValue from the base type. Subclasses supply the base expiration date
 * and how a validity window is applied. They can also use the XOR checksum helper on byte buffers.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using JallaBex.Device.API;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect {
    /// <summary>
    /// OptIn serializes only members marked JsonProperty, so the private fields below form the JSON
    /// and the public properties are left out.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class BaseLockerInfo : BaseSegment {
        public const DeviceDataCarrierSegmentType Type = DeviceDataCarrierSegmentType.LockerSegmentPelnorex;
        [JsonProperty(PropertyName = "ExpiryDate")] private DateTime expirationDate;
        [JsonProperty(PropertyName = "FirstUseDate")] private DateTime firstUseDate;
        [JsonProperty(PropertyName = "LastUseDate")] private DateTime lastUseDate;
        [JsonProperty(PropertyName = "LockerOneInUse")] private bool lockerOneInUse;
        [JsonProperty(PropertyName = "LockerTwoInUse")] private bool lockerTwoInUse;
        [JsonProperty(PropertyName = "LockerOneNumber")] private UInt16 lockerOneNumber;
        [JsonProperty(PropertyName = "LockerTwoNumber")] private UInt16 lockerTwoNumber;
        [JsonProperty(PropertyName = "BatteryStatus")] private UInt16 batteryStatus;
        public abstract DateTime BaseExpirationDate { get; }
        public abstract void SetValidity(DateTime validFrom, DateTime validTo);
        /// <summary>
        /// ExpirationDate and the two in-use flags are virtual, so subclasses can change how they
        /// are read or stored.
        /// </summary>
        public virtual DateTime ExpirationDate { get => expirationDate; set => SetValue(ref expirationDate, value);}
        public DateTime FirstUseDate { get => firstUseDate; set => SetValue(ref firstUseDate, value);}
        public DateTime LastUseDate { get => lastUseDate; set => SetValue(ref lastUseDate, value);}
        public virtual bool LockerOneInUse { get => lockerOneInUse; set => SetValue(ref lockerOneInUse, value);}
        public virtual bool LockerTwoInUse { get => lockerTwoInUse; set => SetValue(ref lockerTwoInUse, value);}
        public UInt16 LockerOneNumber { get => lockerOneNumber; set => SetValue(ref lockerOneNumber, value);}
        public UInt16 LockerTwoNumber { get => lockerTwoNumber; set => SetValue(ref lockerTwoNumber, value);}
        public UInt16 BatteryStatus { get => batteryStatus; set => SetValue(ref batteryStatus, value);}

        /// <summary>
        /// XORs every byte into one. For 0x01, 0x02, 0x03 the running value goes 0x01, 0x03, 0x00,
        /// and an empty buffer yields 0.
        /// </summary>
        protected static byte CalculateChecksum(byte[] buffer) {
          byte sum = 0;
          for (int i = 0; i < buffer.Length; i++) {
            sum ^= buffer[i];
          }

          return sum;
        }
    }
}
