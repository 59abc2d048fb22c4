/*
 * Parses a Legic card segment of at least 16 bytes into an expiration date, two locker slots and a
 * battery status. The expiration is a 3-byte minute count from a fixed base date, so the
 * ExpirationDate setter caps values at the latest date that field can hold. No checksum is checked
 * here, so HasInvalidCRC keeps its default. SetValidity keeps only the end date.
 */
using System;
using Newtonsoft.Json;
using JallaBex.Support;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    [JsonObject(MemberSerialization.OptIn)]
    public class LegicLockerInfo : BaseLockerInfo
    {
        private static readonly DateTime baseExpirationDate = new DateTime(1997, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
        /// <summary>
        /// 0xFFFFFF is the largest 3-byte minute offset: 16,777,215 minutes, just under 32 years
        /// after the base.
        /// </summary>
        private static readonly DateTime maxExpirationDate = baseExpirationDate.AddMinutes(0xFFFFFF);

        public static LegicLockerInfo FromByteArray(byte[] segmentData)
        {
            // Longer arrays are accepted; bytes past index 15 are kept only in RawData.
            if (segmentData == null || segmentData.Length < 16)
            {
                throw new ArgumentException("Invalid data!", "segmentData");
            }

            var segmentInfo = new LegicLockerInfo();

            var rawData = new byte[segmentData.Length];
            Array.Copy(segmentData, rawData, segmentData.Length);
            segmentInfo.RawData = rawData;

            // Battery status is bytes 14–15. The expiration minutes come from bytes 7–9, so a
            // parsed date never exceeds maxExpirationDate.
            segmentInfo.BatteryStatus = BigEndianConverter.ToUInt16(segmentData, 14);

            // Add minutes to reference date and calculate valid until
            segmentInfo.ExpirationDate = segmentInfo.BaseExpirationDate.AddMinutes(BigEndianConverter.ToUInt32(segmentData, 7, 3));

            /* Locker 1 */
            var lockerSettings = BigEndianConverter.ToUInt16(segmentData, 10);
            // Each locker is a big-endian word whose top bit marks it in use and whose lower 15
            // bits give the number. For example, 0x8005 yields in use, locker 5. Locker one is
            // bytes 10–11 and locker two is bytes 12–13.
            segmentInfo.LockerOneInUse = lockerSettings.IsBitSet(15);
            segmentInfo.LockerOneNumber = BitExtensions.ClearBit(lockerSettings, 15);

            /* Locker 2 */
            lockerSettings = BigEndianConverter.ToUInt16(segmentData, 12);
            segmentInfo.LockerTwoInUse = lockerSettings.IsBitSet(15);
            segmentInfo.LockerTwoNumber = BitExtensions.ClearBit(lockerSettings, 15);

            segmentInfo.IsValid = true;

            return segmentInfo;
        }

        public override DateTime BaseExpirationDate
        {
            get { return baseExpirationDate; }
        }

        public override DateTime ExpirationDate
        {
            get
            {
                return base.ExpirationDate;
            }
            set
            {
                // DateTime.MaxValue is mapped to the latest encodable date, and any other later
                // value throws. Earlier values pass unchecked, even ones before the base date.
                if (value == DateTime.MaxValue)
                {
                    value = maxExpirationDate;
                }
                else if (value > maxExpirationDate)
                {
                    throw new ArgumentOutOfRangeException("value", string.Format("Expiration date is out of range! (actual={0}, max={1})", value, maxExpirationDate));
                }

                base.ExpirationDate = value;
            }
        }

        public override bool LockerOneInUse
        {
            // A slot whose number is 0 reads as not in use even when its top bit was set, as with
            // the word 0x8000.
            get { return LockerOneNumber > 0 && base.LockerOneInUse; }
        }

        public override bool LockerTwoInUse
        {
            get { return LockerTwoNumber > 0 && base.LockerTwoInUse; }
        }

        public override void SetValidity(DateTime validFrom, DateTime validTo)
        {
            // validFrom is ignored. Only the expiration changes, subject to the range check in its
            // setter.
            ExpirationDate = validTo; // Validfrom seems not to be supported
        }
    }
}
