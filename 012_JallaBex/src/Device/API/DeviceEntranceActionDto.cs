using Newtonsoft.Json;
using JallaBex.Support;

namespace JallaBex.Device.API
{
    /// <summary>
    /// Represents an object that has to be loaded to the device in order to execute
    /// the configured device client entrance action.
    ///
    /// Importantly, note the `JsonType` attributes that turn this abstract class into a polymorphic
    /// JSON type, supporting `DeviceCommandEntranceActionDto` for example.
    /// Not only does this attribute enable `DeviceEntranceActionDto` to be serialized or deserialized,
    /// but it also allows us to store a single DTO of type `DeviceEntranceActionDto`
    /// in device communication channels. After this, the DTO can be JSON deserialized back into
    /// their implementing class, which is important to receive a `DeviceCommandEntranceActionDto` for example.
    /// </summary>
    [JsonTypeInfo(Property = "type")]
    [JsonSubType(typeof(DeviceCommandEntranceActionDto), "COMMAND")] // this DTO has `type = 'COMMAND' `in its serialized JSON
    [JsonConverter(typeof(JsonSubTypeConverter))]
    public abstract class DeviceEntranceActionDto
    {
        /// <summary>
        /// Serialized with Newtonsoft names rather than DataContract names, because the subtype
        /// converter on this class relies on Json.NET.
        /// </summary>
        [JsonProperty(PropertyName = "databaseId")]
        public long Id { get; set; }

        [JsonProperty(PropertyName = "deviceId")]
        public long DeviceId { get; set; }

        [JsonProperty(PropertyName = "optlock")]
        public long Optlock { get; set; }

        [JsonProperty(PropertyName = "source")]
        public DeviceEntranceActionSource Source { get; set; }

        /// <summary>
        /// Only two trigger sources are checked: a granted entrance matches EntranceGranted and a
        /// refused one matches Error, and any other source value never executes.
        /// </summary>
        public bool ShouldExecute(bool isAuthorized)
        {
            if (isAuthorized)
            {
                // client has been granted access and this entrance action is configured to be executed on that trigger source
                return Source == DeviceEntranceActionSource.EntranceGranted;
            }
            else
            {
                // client has not been granted access and this entrance action is configured to be executed on that trigger source
                return Source == DeviceEntranceActionSource.Error;
            }
        }
    }
}
