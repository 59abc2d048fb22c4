/*
 * Message marked as a response: IsResponse always reads true, and a RequestID Guid is serialized
 * alongside.
 */
using System;
using Newtonsoft.Json;

namespace JallaBex.Device.IO.CDI {

  public abstract class BaseResponse : BaseMessage {
    public BaseResponse(string caption) : base(caption) { }

    public override bool IsResponse {
      get {
        return true;
      }
    }

    [JsonProperty(PropertyName = "RequestID")]
    public Guid RequestId { get; set; }
  }
}
