using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace JallaBex.Support
{
	public static class ServiceControllerExtensions
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct ServiceStatus
		{
			public int ServiceType;
			public int CurrentState;
			public int ControlsAccepted;
			public int Win32ExitCode;
			public int ServiceSpecificExitCode;
			public int CheckPoint;
			public int WaitHint;
		}

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool QueryServiceStatus(SafeHandle serviceHandle, out ServiceStatus status);

		/// <summary>
		/// Starts the service and waits until it runs; throws when it does not within the timeout.
		/// </summary>
		public static void StartAndWait(this ServiceController controller, TimeSpan timeout)
		{
			controller.Start();
			controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
		}

		/// <summary>
		/// The service's status as the service control manager reports it, exit codes included.
		/// </summary>
		public static ServiceStatus QueryServiceStatus(this ServiceController controller)
		{
			ServiceStatus status;
			if (!QueryServiceStatus(controller.ServiceHandle, out status))
				throw new System.ComponentModel.Win32Exception();

			return status;
		}

		/// <summary>
		/// The path of the service's executable, without quotes and arguments.
		/// </summary>
		public static string GetImagePath(this ServiceController controller)
		{
			using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + controller.ServiceName))
			{
				var imagePath = Environment.ExpandEnvironmentVariables((string)key.GetValue("ImagePath"));

				if (imagePath.StartsWith("\""))
					return imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1);

				var exe = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);

				return exe < 0 ? imagePath : imagePath.Substring(0, exe + 4);
			}
		}
	}
}
