/*
 * Parses a 24-byte ISO card segment into locker fields and checks its checksums. The segment is
 * three 8-byte blocks, each with seven data bytes followed by a checksum byte. Each checksum also
 * covers the last big-endian byte of the card number. FromByteArray writes every value through the
 * property setters, so a freshly parsed object already reports IsDirty. SetValidity later replaces
 * both dates.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using JallaBex.Support;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ISOLockerInfo : BaseLockerInfo
    {
        [JsonProperty(PropertyName = "Fid")]
        private ulong fid;

        [JsonProperty(PropertyName = "SubFid")]
        private uint subFid;

        [JsonProperty(PropertyName = "Config")]
        private byte config;

        [JsonProperty(PropertyName = "LockCounter")]
        private byte lockCounter;

        [JsonProperty(PropertyName = "HireIndex")]
        private byte lockerIndex;

        [JsonProperty(PropertyName = "LockerWasUsed")]
        private bool lockerWasUsed;

        [JsonProperty(PropertyName = "ValidFrom")]
        private DateTime validFrom;

        public static ISOLockerInfo FromByteArray(byte[] segmentData, string cardNumber)
        {
            // Only exactly 24 bytes are accepted, because the checksum offsets 7, 15 and 23 assume
            // that length.
            if (segmentData == null || segmentData.Length != 24)
            {
                throw new ArgumentException("Invalid data!", "segmentData");
            }

            var segmentInfo = new ISOLockerInfo();
            // Stores a copy, so later changes to the caller's array do not alter RawData.
            var rawData = new byte[segmentData.Length];
            Array.Copy(segmentData, rawData, segmentData.Length);
            segmentInfo.RawData = rawData;
            
            // The checksum of each block consists of its 7 segment data bytes and the last byte of
            // the card number in BigEndian order.
            var lastByteOfCardNumber = BigEndianConverter.ToByteArray(cardNumber).Last();
            // One mismatching block is enough to set the flag. For example, the second block
            // checksums bytes 8–14 plus the card byte and compares the result with byte 15.
            // Parsing continues either way, and IsValid is still set true at the end.
            segmentInfo.HasInvalidCRC = 
                CalculateChecksum(segmentData.GetRange(0, 7).Append(lastByteOfCardNumber)) != segmentData[7] ||
                CalculateChecksum(segmentData.GetRange(8, 7).Append(lastByteOfCardNumber)) != segmentData[15] ||
                CalculateChecksum(segmentData.GetRange(16, 7).Append(lastByteOfCardNumber)) != segmentData[23];

            // Fid is read from bytes 0–3 as BCD, and SubFid from byte 4 as BCD.
            segmentInfo.Fid = BigEndianConverter.ToUInt32((Bcd)segmentData.GetRange(0, 4), 0);
            segmentInfo.SubFid = BigEndianConverter.ToByte((Bcd)segmentData[4], 0);
            segmentInfo.Config = segmentData[8];

            // Battery status is the big-endian word at bytes 20–21, inside the third block.
            segmentInfo.BatteryStatus = BigEndianConverter.ToUInt16(segmentData, 20);

            // Minutes
            segmentInfo.ValidFrom =
                segmentInfo.BaseExpirationDate.AddMinutes(BigEndianConverter.ToUInt32(segmentData, 9, 3));
            // Both dates are 3-byte big-endian minute counts added to BaseExpirationDate. Bytes
            // 9–11 give ValidFrom and bytes 12–14 give ExpirationDate. For example, 00 05 A0 is
            // 1440 minutes, which lands exactly one day after the base.
            segmentInfo.ExpirationDate =
                segmentInfo.BaseExpirationDate.AddMinutes(BigEndianConverter.ToUInt32(segmentData, 12, 3));

            // The locker number is bytes 16–17. Byte 18 holds flags: bit 0 feeds LockerOneInUse
            // and bit 7 feeds LockerWasUsed.
            segmentInfo.LockerOneNumber = BigEndianConverter.ToUInt16(segmentData, 16);
            var lockerOneSettings = segmentData[18];
            segmentInfo.LockerOneInUse = lockerOneSettings.IsBitSet(0); //1 is "in use"
            segmentInfo.LockerWasUsed = lockerOneSettings.IsBitSet(7);

            segmentInfo.LockCounter = segmentData[19];
            // The backing field is stored in JSON under the key HireIndex, not LockerIndex.
            segmentInfo.LockerIndex = segmentData[22];

            segmentInfo.IsValid = true;

            return segmentInfo;
        }

        public ulong Fid
        {
            get { return fid; }
            set { this.SetValue(ref fid, value); }
        }

        public uint SubFid
        {
            get { return subFid; }
            set { this.SetValue(ref subFid, value); }
        }

        public byte Config
        {
            get { return config; }
            set { this.SetValue(ref config, value); }
        }

        public override DateTime BaseExpirationDate
        {
            // Returns a fresh value with unspecified kind on each call. Every minute offset in
            // FromByteArray counts from it.
            get { return new DateTime(2007, 1, 1, 0, 0, 0, DateTimeKind.Unspecified); }
        }

        public byte LockCounter
        {
            get { return lockCounter; }
            set { this.SetValue(ref lockCounter, value); }
        }

        public byte LockerIndex
        {
            get { return lockerIndex; }
            set { this.SetValue(ref lockerIndex, value); }
        }

        public bool LockerWasUsed
        {
            get { return lockerWasUsed; }
            set { this.SetValue(ref lockerWasUsed, value); }
        }

        public DateTime ValidFrom
        {
            get { return validFrom; }
            set { this.SetValue(ref validFrom, value); }
        }

        /// <summary>
        /// Sets both dates. A changed ValidFrom marks the segment dirty.
        /// </summary>
        public override void SetValidity(DateTime validFrom, DateTime validTo)
        {
            ValidFrom = validFrom;
            ExpirationDate = validTo;

        }
    }
}
