/*
 * Segment holding PIN data and its PIN type, where PINType is converted by JsonEnumTypeConverter
 * with the String option.
 */
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.G7
{
    public class PinSegment : BaseSegment
    {
        [JsonProperty(PropertyName = "Data")]
        public string Data { get; set; }

        [JsonProperty(PropertyName = "PINType"), JsonConverter(typeof(JsonEnumTypeConverter), JsonEnumType.String)]
        public PinType PinType { get; set; }
    }
}
