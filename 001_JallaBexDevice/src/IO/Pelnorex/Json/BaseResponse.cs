/*
 * Base for JSON responses, read through JsonResponseConverter. Status is ignored by normal
 * serialization and filled by the converter, and Successful and ResultText read through it. Id is
 * not written for responses.
 */
using Newtonsoft.Json;
using System;

namespace JallaBex.Device.IO.Pelnorex.Json
{
    [JsonConverter(typeof(JsonResponseConverter))]
    public abstract class BaseResponse : BaseMessage
    {
        public Guid RequestId { get; set; }

        [JsonIgnore]
        public ResponseStatus Status { get; set; }

        [JsonIgnore]
        public virtual bool Successful => Status.Successful;

        [JsonIgnore]
        public virtual string ResultText => Status.ResultText;

        public override bool IsResponse => true;

        public override bool ShouldSerializeId() => false;
    }
}
