/*
 * Exception that carries the IRestResponse of a failed call, so catchers can read its status code
 * and content. The shorter constructors take the response's ErrorException as the inner exception,
 * so they need a non-null response.
 */
using System;
using System.Net;

using RestSharp;

namespace JallaBex.Rest
{
    public class RestException : Exception
    {
        private readonly IRestResponse response;

        public RestException(IRestResponse response)
            : this(null, response)
        {
        }

        public RestException(string message, IRestResponse response)
            : this(message, response, response.ErrorException)
        {
        }

        public RestException(string message, IRestResponse response, Exception innerException)
            : base(message, innerException)
        {
            this.response = response;
        }

        public IRestResponse Response
        {
            get { return response; }
        }

        public HttpStatusCode StatusCode
        {
            get { return response.StatusCode; }
        }
    }
}
