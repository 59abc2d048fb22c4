/*
 * Holds an OAuth2 token read from the access_token, token_type and expires_in data members. It
 * turns the token into a RestSharp authenticator that puts an Authorization header built from the
 * token type and access token on each request it authenticates.
 */
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Runtime.Serialization;

namespace JallaBex.API.Authorization
{
    [DataContract]
    public class OAuth2Token : IAuthorizationToken
    {

        private class OAuth2Authenticator : OAuth2AuthorizationRequestHeaderAuthenticator, IAuthenticator
        {
            public OAuth2Authenticator(string accessToken, string tokenType) : base(accessToken, tokenType)
            {
            }

            void IAuthenticator.Authenticate(IRestClient client, IRestRequest request)
            {
                // Removes any Authorization header already on the request, matched
                // case-insensitively, so the header the base call then adds comes from this token
                // and not from an earlier one.
                request.Parameters.RemoveAll(p => p.Type == ParameterType.HttpHeader && p.Name.Equals("Authorization", StringComparison.OrdinalIgnoreCase));
                base.Authenticate(client, request);
            }
        }

        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// Lifetime sent by the server. RestService keeps the stored label and password only when
        /// this is above zero, and a token rebuilt from settings leaves it at 0.
        /// </summary>
        [DataMember(Name = "expires_in")]
        public long Expires { get; set; }

        public IAuthenticator CreateAuthenticator()
        {
            return new OAuth2Authenticator(AccessToken, TokenType);
        }
    }
}
