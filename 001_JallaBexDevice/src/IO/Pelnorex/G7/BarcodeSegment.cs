/*
 * Segment holding barcode data as a string under the Data field.
 */
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.G7
{
    public class BarcodeSegment : BaseSegment
    {
        [JsonProperty(PropertyName = "Data")]
        public string Data { get; set; }
    }
}
