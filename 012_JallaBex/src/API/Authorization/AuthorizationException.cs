/*
 * Exception raised for authorization failures. BaseService throws it with a tenant error's text
 * when throwOnError is set.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using JallaBex.Support;

namespace JallaBex.API.Authorization
{
    public class AuthorizationException : Exception
    {
        public AuthorizationException(string message) : base(message)
        {
        }

        public AuthorizationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
