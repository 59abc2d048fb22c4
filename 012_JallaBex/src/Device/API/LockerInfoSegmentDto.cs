/*
 * State of one locker segment. Every locker field is nullable, so a segment may arrive with only
 * its name.
 */
using System;
using System.Runtime.Serialization;
using JallaBex.Support;

namespace JallaBex.Device.API
{
    [DataContract]
    public class LockerInfoSegmentDto
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "lockerNumber")]
        public ushort? LockerNumber { get; set; }

        [DataMember(Name = "lockerState")]
        public LockerState? LockerState { get; set; }

        [DataMember(Name = "lockerValidity")]
        public LockerValidity? LockerValidity { get; set; }

        [DataMember(Name = "expirationDate")]
        private string expirationDate;

        public DateTime? ExpirationDate
        {
            // Stored as a zoned date string under expirationDate. A null string reads back as
            // null, and setting null clears it.
            get { return expirationDate == null ? null : (DateTime?)ZonedDateTimeUtils.Parse(expirationDate); }
            set { expirationDate = value.HasValue ? ZonedDateTimeUtils.Format(value.Value) : null; }
        }
    }
}
