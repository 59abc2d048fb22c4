/*
 * Carries an access token, its token type and a Uri as a serializable data contract; DataMember
 * attributes fix the element names within the given namespace.
 */
using System;
using System.Runtime.Serialization;

namespace JallaBex.Logging {
	[Serializable]
	[DataContract(Namespace = "http://schemas.product.example/commons")]
	public class RemoteLoggingConfig {

		[DataMember(Name = "AccessToken")]
		public string AccessToken {
			get;
			set;
		}

		[DataMember(Name = "TokenType")]
		public string TokenType {
			get;
			set;
		}

		[DataMember(Name = "Uri")]
		public Uri Uri {
			get;
			set;
		}

		public RemoteLoggingConfig() {
		}
	}
}
