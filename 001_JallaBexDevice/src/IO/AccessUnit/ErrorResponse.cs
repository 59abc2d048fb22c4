/*
 * Data contracts for a service reply envelope. BaseResponse carries a success flag and an optional
 * error with a code, a description and a parameter, and BaseResult<T> adds a typed payload
 * serialized under the name "result".
 */
using System.Runtime.Serialization;

namespace JallaBex.Device.IO.AccessUnit
{
    [DataContract]
    public class BaseResponse
    {
        [DataMember(Name = "error")]
        public ErrorResponse Error { get; set; }

        [DataMember(Name = "success")]
        public bool Successful { get; set; }
    }

    [DataContract]
    public class BaseResult<T> : BaseResponse
    {
        [DataMember(Name = "result")]
        public T Data { get; set; }
    }

    [DataContract]
    public class ErrorResponse
    {
        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "param")]
        public string Details { get; set; }
    }
}
