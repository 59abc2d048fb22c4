using System.Runtime.Serialization;

namespace JallaBex.API
{
	/// <summary>
	///     What a login is made for.
	/// </summary>
	public static class Authentication
	{
		[DataContract]
		public class Request
		{
			/// <summary>
			///     The device that logs in.
			/// </summary>
			[DataMember]
			public AuthenticatorDevice Device { get; set; }
		}
	}

	/// <summary>
	///     The machine a device manager runs on.
	/// </summary>
	[DataContract]
	public class AuthenticatorDevice
	{
		[DataMember]
		public string Name { get; set; }
	}
}
