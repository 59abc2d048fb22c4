/*
 * Serializable message holding a code, its arguments and the resolved text.
 */
using System.Runtime.Serialization;

namespace JallaBex.API
{

    [DataContract]
    public class MessageCodeDto
    {
        public MessageCodeDto(string code, params object[] args)
        {
            Code = code;
            Arguments = args;
            // The text is resolved once, in the constructor. The properties are get-only, so
            // Message keeps that text even if resources change later.
            Message = MessageCode.GetMessage(code, args);
        }

        [DataMember(Name = "code")]
        public string Code { get; }

        [DataMember(Name = "args")]
        public object[] Arguments { get; }

        [DataMember(Name = "message")]
        public string Message { get; }

        public override string ToString()
        {
            return Message;
        }
    }
}
