/*
 * Exception carrying a message code. The one-argument constructor resolves the text through
 * MessageCode.GetMessage, which yields the unknown-error text when no resource exists.
 */
using System;

namespace JallaBex.API
{
    public class ErrorResponseException : Exception
    {
        private readonly string code;

        public ErrorResponseException(string code) : this(MessageCode.GetMessage(code), code)
        {
        }

        public ErrorResponseException(string message, string code)
            : base(message)
        {
            this.code = code;
        }
        
        public string Code
        {
            get { return code; }
        }
    }
}
