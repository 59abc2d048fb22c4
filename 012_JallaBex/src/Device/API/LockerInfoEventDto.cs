/*
 * Base for command results that report lockers: the card used, its locker segments, and an
 * optional locker number with a battery warning.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public abstract class LockerInfoEventDto : DeviceCommandEventDto
    {
        [DataMember(Name = "cardNumber")]
        public string CardNumber { get; set; }
        [DataMember(Name = "lockerSegments")]
        public List<LockerInfoSegmentDto> LockerSegments { get; set; }
        /// <summary>
        /// Null when no battery warning locker number is carried.
        /// </summary>
        [DataMember(Name = "batteryWarningForLockerNumber")]
        public ushort? BatteryWarningForLockerNumber { get; set; }
    }
}
