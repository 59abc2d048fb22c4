/*
 * Builds a failed G7 response that echoes a request id; a State of 1 makes Successful false.
 */
using System;

namespace JallaBex.Device.IO.Pelnorex.G7 {
    [JsonContract(nameof(ErrorResponse))]
    public class ErrorResponse : BaseResponse {
        public ErrorResponse(ushort id, Exception exception) {
            Id = id;
            MessageType = MessageType.Response;
            Status = 1;
        }
    }
}
