using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using JallaBex.API;

namespace JallaBex.Device.API
{
    /// <summary>
    /// Segments are tags that are readable by devices.
    /// </summary>
    [DataContract]
    public class DeviceDataCarrierSegmentDto
    {
        /// <summary>
        /// These optional values are set only through deserialization. The public getters below
        /// have no setters and turn absence into a default.
        /// </summary>
        [DataMember(Name = "lockerValidityCheckinOffset")]
        private TermDto lockerValidityCheckinOffset = null;

        /// <summary>
        /// Prevents entrance device from performing a checkout action when the locker is locked
        /// </summary>
        [DataMember(Name = "preventCheckoutWhenLocked")]
        private bool? preventCheckoutWhenLocked = null;

        /// <summary>
        /// If set to true, readers will write locker validity if necessary
        /// </summary>
        [DataMember(Name = "writeLockerValidity")]
        private bool? writeLockerValidity = null;

        [DataMember(Name = "databaseId")]
        public long Id { get; set; }

        [DataMember(Name = "type")]
        public DeviceDataCarrierSegmentType Type { get; set; }

        [DataMember(Name = "name")]
        public String Name { get; set; }

        [DataMember(Name = "addresses")]
        public byte[] Addresses { get; set; }

        [DataMember(Name = "configurations")]
        public Dictionary<String, Object> Configurations { get; set; }


        [DataMember(Name = "lockerValidity")]
        public LockerValidity? LockerValidity { get; set; }

        /// <summary>
        /// Null when no offset was sent.
        /// </summary>
        public TimeSpan? LockerValidityCheckinOffset
        {
            get
            {
                return this.lockerValidityCheckinOffset?.ToTimeSpan();
            }
        }

        /// <summary>
        /// Prevents entrance device from performing a checkout action when the locker is locked
        /// </summary>
        public bool PreventCheckoutWhenLocked
        {
            get
            {
                // An absent value reads as false, the same as an explicit false.
                return this.preventCheckoutWhenLocked.HasValue && this.preventCheckoutWhenLocked.Value;
            }
        }

        /// <summary>
        /// If set to true, readers will write locker validity if necessary
        /// </summary>
        public bool WriteLockerValidity
        {
            get
            {
                // An absent value reads as false, so readers write locker validity only when it is
                // sent as true.
                return this.writeLockerValidity.HasValue && this.writeLockerValidity.Value;
            }
        }
    }
}
