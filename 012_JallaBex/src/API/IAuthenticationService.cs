using System.ServiceModel;
using System.Threading.Tasks;
using JallaBex.Channels;
using JallaBex.Support;

namespace JallaBex.API
{
	/// <summary>
	///     The authentication service contract.
	/// </summary>
	[ServiceContract]
	public interface IAuthenticationService
	{
		/// <summary>
		///     Checks if the client is authenticated.
		/// </summary>
		[OperationContract]
		bool IsAuthenticated();

		/// <summary>
		///     Tries to login with the credentials.
		/// </summary>
		/// <param name="username">
		///     The username.
		/// </param>
		/// <param name="password">
		///     The password.
		/// </param>
		/// <param name="domain">
		///     The domain.
		/// </param>
		[AsyncOperation]
		[OperationContract]
		[System.Obsolete("Will be removed when username/password is removed")]
		Task<bool> Login(string username, string password, string domain);

		/// <summary>
		///     Tries to verifiy the token.
		/// </summary>
		/// <param name="domain">
		///     The domain.
		/// </param>
		/// <param name="accessToken">
		///     The access token.
		/// </param>
		[AsyncOperation]
		[OperationContract]
		Task<bool> VerifyToken(string domain, string accessToken);

		/// <summary>
		///     Not an operation: logs in with the stored credentials under the retry policy.
		/// </summary>
		/// <param name="retryPolicy">
		///     The policy the attempts run under.
		/// </param>
		/// <param name="request">
		///     The device that logs in.
		/// </param>
		/// <param name="defer">
		///     Whether the attempts run in the background instead of blocking.
		/// </param>
		bool Login(RetryPolicy retryPolicy, Authentication.Request request, bool defer);
	}
}
