/*
 * One entry of a server error body: a message code with its arguments. Message turns them into
 * display text through MessageCode.GetMessage.
 */
using System;
using System.Runtime.Serialization;

namespace JallaBex.API
{
    [DataContract]
    public class ErrorResponse
    {
        [DataMember(Name = "errorCode")]
        public string Code { get; set; }

        [DataMember(Name = "args")]
        public object[] Arguments { get; set; }

        public Exception Exception { get; set; }

        public string Message
        {
            get
            {
                // Null Arguments is replaced by an empty array, so a code without args still
                // resolves.
                return MessageCode.GetMessage(Code, Arguments ?? new object[0]);
            }
        }
    }
}
