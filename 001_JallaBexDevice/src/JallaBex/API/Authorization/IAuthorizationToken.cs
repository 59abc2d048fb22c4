/*
 * Contract for a token that creates a RestSharp authenticator for REST requests.
 */
using RestSharp.Authenticators;

namespace JallaBex.API.Authorization
{
    public interface IAuthorizationToken
    {
        IAuthenticator CreateAuthenticator();
    }
}
