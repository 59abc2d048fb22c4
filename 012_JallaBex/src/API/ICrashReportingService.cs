using System.ServiceModel;
using System.Threading.Tasks;
using JallaBex.Channels;

namespace JallaBex.API
{
	/// <summary>
	///     The crash reporting service contract.
	/// </summary>
	[ServiceContract]
	public interface ICrashReportingService
	{
		/// <summary>
		///     Request to send error reports.
		/// </summary>
		/// <param name="path">
		///     The path.
		/// </param>
		[AsyncOperation]
		[OperationContract]
		Task SendReportsAsync(string path);
	}
}
