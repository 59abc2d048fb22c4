/*
 * Response base reading State, where only a State of 0 counts as successful.
 */
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.G7
{
    public abstract class BaseResponse : BaseMessage
    {
        [JsonProperty(PropertyName = "State")]
        public byte Status { get; set; }

        [JsonIgnore]
        public bool Successful => Status == 0;
    }
}
