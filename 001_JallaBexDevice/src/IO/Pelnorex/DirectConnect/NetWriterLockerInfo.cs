using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    /// <summary>
    /// A locker segment of a NetWriter card, read with NW_ReadLockerInfoRequest and written back
    /// with NW_WriteLockerInfoRequest under the property names. A setter that changes a value marks
    /// the segment dirty; reading it from JSON does not.
    /// </summary>
    public class NetWriterLockerInfo
    {
        private uint segmentId;
        private bool isValid;
        private uint fid;
        private uint lockerNumber;
        private uint batteryStatus;
        private byte subFid;
        private uint useCount;
        private MifareSegmentType segmentType;
        private DateTime validFrom;
        private DateTime validTo;
        private DateTime lastUse;
        private bool isLocked;
        private bool wasLocked;
        private bool checkMaxUsingTimePeriod;

        public virtual uint SegmentId { get { return segmentId; } set { SetValue(ref segmentId, value); } }
        public virtual bool IsValid { get { return isValid; } set { SetValue(ref isValid, value); } }
        public virtual uint Fid { get { return fid; } set { SetValue(ref fid, value); } }
        public virtual uint LockerNumber { get { return lockerNumber; } set { SetValue(ref lockerNumber, value); } }
        public virtual uint BatteryStatus { get { return batteryStatus; } set { SetValue(ref batteryStatus, value); } }
        public virtual byte SubFid { get { return subFid; } set { SetValue(ref subFid, value); } }
        public virtual uint UseCount { get { return useCount; } set { SetValue(ref useCount, value); } }
        public virtual MifareSegmentType SegmentType { get { return segmentType; } set { SetValue(ref segmentType, value); } }
        public virtual DateTime ValidFrom { get { return validFrom; } set { SetValue(ref validFrom, value); } }
        public virtual DateTime ValidTo { get { return validTo; } set { SetValue(ref validTo, value); } }
        public virtual DateTime LastUse { get { return lastUse; } set { SetValue(ref lastUse, value); } }
        public virtual bool IsLocked { get { return isLocked; } set { SetValue(ref isLocked, value); } }
        public virtual bool WasLocked { get { return wasLocked; } set { SetValue(ref wasLocked, value); } }
        public virtual bool CheckMaxUsingTimePeriod { get { return checkMaxUsingTimePeriod; } set { SetValue(ref checkMaxUsingTimePeriod, value); } }

        [JsonIgnore]
        public bool IsDirty { get; private set; }

        public void SetValidity(DateTime validFrom, DateTime validTo)
        {
            ValidFrom = validFrom;
            ValidTo = validTo;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            IsDirty = false;
        }

        private void SetValue<T>(ref T property, T newValue)
        {
            if (!Equals(property, newValue))
            {
                property = newValue;
                IsDirty = true;
            }
        }
    }
}
