/*
 * One configurable display text. The key travels as a string name, and Key converts it through
 * EnumUtils on each read and write, while Value holds the text content.
 */
using System;
using System.Runtime.Serialization;
using JallaBex.Support;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceDisplayTextDto
    {
        [DataMember(Name = "databaseId")]
        public long Id { get; set; }

        [DataMember(Name = "key")]
        private String key;

        [DataMember(Name = "content")]
        public String Value { get; set; }

        public DeviceDisplayTextKey Key
        {
            get
            {
                return EnumUtils.Parse<DeviceDisplayTextKey>(key);
            }
            set
            {
                key = EnumUtils.GetName<DeviceDisplayTextKey>(value);
            }
        }
    }
}
