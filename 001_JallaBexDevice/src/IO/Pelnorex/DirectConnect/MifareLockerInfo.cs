using System;
using System.Linq;
using Newtonsoft.Json;
using JallaBex.Support;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    /// <summary>
    /// Locker segment of a Mifare card. It is read like the ISO segment: three 8-byte blocks, each
    /// ending in a checksum over its 7 data bytes and the last byte of the card number.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MifareLockerInfo : BaseLockerInfo
    {
        [JsonProperty(PropertyName = "ValidFrom")]
        private DateTime validFrom;

        public static MifareLockerInfo FromByteArray(byte[] segmentData, string cardNumber)
        {
            if (segmentData == null || segmentData.Length != 24)
            {
                throw new ArgumentException("Invalid data!", "segmentData");
            }

            var segmentInfo = new MifareLockerInfo { RawData = segmentData.ToArray() };
            var lastByteOfCardNumber = BigEndianConverter.ToByteArray(cardNumber).Last();
            segmentInfo.HasInvalidCRC = Enumerable.Range(0, 3)
                .Any(block => CalculateChecksum(segmentData.GetRange(block * 8, 7).Append(lastByteOfCardNumber)) != segmentData[block * 8 + 7]);

            segmentInfo.ValidFrom = segmentInfo.BaseExpirationDate.AddMinutes(BigEndianConverter.ToUInt32(segmentData, 9, 3));
            segmentInfo.ExpirationDate = segmentInfo.BaseExpirationDate.AddMinutes(BigEndianConverter.ToUInt32(segmentData, 12, 3));
            segmentInfo.LockerOneNumber = BigEndianConverter.ToUInt16(segmentData, 16);
            segmentInfo.LockerOneInUse = segmentData[18].IsBitSet(0);
            segmentInfo.BatteryStatus = BigEndianConverter.ToUInt16(segmentData, 20);
            segmentInfo.IsValid = true;

            return segmentInfo;
        }

        public override DateTime BaseExpirationDate
        {
            get { return new DateTime(2007, 1, 1, 0, 0, 0, DateTimeKind.Unspecified); }
        }

        public DateTime ValidFrom
        {
            get { return validFrom; }
            set { this.SetValue(ref validFrom, value); }
        }

        public override void SetValidity(DateTime validFrom, DateTime validTo)
        {
            ValidFrom = validFrom;
            ExpirationDate = validTo;
        }
    }
}
