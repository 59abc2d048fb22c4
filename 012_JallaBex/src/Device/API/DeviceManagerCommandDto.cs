/*
 * Command for a device manager, delivered in the polling response. The creation time is stored as
 * a zoned date string under createdDate, and Created converts it with ZonedDateTimeUtils. Commands
 * compare by Created, so sorting a list orders them from oldest to newest.
 */
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceManagerCommandDto : IComparable<DeviceManagerCommandDto>
    {
        [DataMember(Name = "databaseId")]
        public long Id { get; set; }

        /// <summary>
        /// The private string is the serialized field; the DateTime property Created is not a data
        /// member.
        /// </summary>
        [DataMember(Name = "createdDate")]
        private string created;

        /// <summary>
        /// Nullable: a command does not have to be bound to a single device.
        /// </summary>
        [DataMember(Name = "fkDevice")]
        public long? DeviceId { get; set; }

        [DataMember(Name = "optlock")]
        public long Optlock { get; set; }

        [DataMember(Name = "type")]
        public DeviceManagerCommandType Type { get; set; }

        [DataMember(Name = "parameters")]
        public Dictionary<string, object> Parameters { get; set; }

        public DateTime Created
        {
            // Each read parses the stored string again, and each write formats the value into it.
            get { return ZonedDateTimeUtils.Parse(created); }
            set { created = ZonedDateTimeUtils.Format(value); }
        }

        /// <summary>
        /// A null other sorts before this command. Otherwise, an earlier Created gives a negative
        /// result.
        /// </summary>
        public int CompareTo(DeviceManagerCommandDto other)
        {
            if (other == null)
            {
                return 1;
            }

            return Created.CompareTo(other.Created);
        }
    }
}
