/*
 * Builds a failed response for a request id, taking the exception message as the result text.
 */
using System;

namespace JallaBex.Device.IO.Pelnorex.Json
{
    [JsonContract(nameof(ErrorResponse))]
    public class ErrorResponse : BaseResponse
    {
        public ErrorResponse(Guid requestId, Exception exception)
        {
            RequestId = requestId;
            Status = new ResponseStatus { ResultText = exception.Message, Successful = false };
        }
    }
}
