/*
 * Serializable settings naming a service, plus Delay and Timeout spans like those on
 * ServiceMonitor, each stored under an explicit data member name.
 */
using System;
using System.Runtime.Serialization;

namespace JallaBex.Service
{
	[Serializable]
	[DataContract(Namespace = "http://schemas.devicemanager.com/commons")]
	public class ServiceMonitorConfig
	{
		[DataMember(Name = "ServiceName")]
		public string ServiceName { get; set; }

		[DataMember(Name = "Delay")]
		public TimeSpan Delay { get; set; }

		[DataMember(Name = "Timeout")]
		public TimeSpan Timeout { get; set; }
	}
}
