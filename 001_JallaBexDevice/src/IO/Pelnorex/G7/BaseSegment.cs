/*
 * Base for segments, carrying the SegmentType string that JsonSegmentConverter uses to pick the
 * subclass.
 */
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.G7
{
    public abstract class BaseSegment
    {
        [JsonProperty(PropertyName = "SegmentType")]
        public string SegmentType { get; set; }
    }
}
