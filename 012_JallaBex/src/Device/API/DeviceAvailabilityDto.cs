/*
 * Serializes one weekly availability window as a day number plus start and end times held as
 * strings, converting them to DayOfWeek and TimeSpan on each access.
 */
using System;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceAvailabilityDto
    {
        [DataMember(Name = "dayOfWeek")]
        private int dayOfWeek;

        [DataMember(Name = "startTime")]
        private string startTime;

        [DataMember(Name = "endTime")]
        private string endTime;

        /// <summary>
        /// Days are stored 1 to 7 with Sunday as 7: setting Sunday (0) stores 7, reading 7 gives 7
        /// % 7 = 0, which is Sunday again, and Monday stays 1.
        /// </summary>
        public DayOfWeek DayOfWeek
        {
            get
            {
                return (DayOfWeek)(dayOfWeek % 7);
            }
            set
            {
                dayOfWeek = (int)value == 0 ? 7 : (int)value;
            }
        }

        /// <summary>
        /// Times are kept in the invariant "c" format, so 8.5 hours is stored as "08:30:00" and
        /// parsed back on every read.
        /// </summary>
        public TimeSpan StartTime
        {
            get
            {
                return TimeSpan.Parse(startTime);
            }
            set
            {
                this.startTime = value.ToString("c");
            }
        }

        public TimeSpan EndTime
        {
            get
            {
                return TimeSpan.Parse(endTime);
            }
            set
            {
                endTime = value.ToString("c");
            }
        }
    }
}
