/*
 * Runs services under the service control manager or, in an interactive session, as a console
 * program that calls each service's OnStart and OnStop by reflection. It can also relaunch an
 * executable elevated with the '-start' argument that IsLauncher checks for. Finally, it starts a
 * named service and turns the result into an integer code.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using JallaBex.Support;

namespace JallaBex.Service
{
	public static class ServiceProcessHelper
	{
		private static ILog logger = LogManager.GetLogger(typeof(ServiceProcessHelper));

		public const int ERROR_SUCCESS = 0;
		public const int ERROR_INVALID_STATE = 8193;
		public const int ERROR_TIMEOUT = 8194;
		public const int ERROR_UNKNOWN = 8195;

		private const string LAUNCHER_ARGUMENT = "-start";

		#region Native Methods

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern int AllocConsole();

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern int FreeConsole();

		[DllImport("kernel32.dll")]
		static extern IntPtr GetConsoleWindow();

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr CreateFile(
			string lpFileName,
			uint dwDesiredAccess,
			int dwShareMode,
			IntPtr lpSecurityAttributes,
			int dwCreationDisposition,
			int dwFlagsAndAttributes,
			IntPtr hTemplateFile
			);

		private const uint GENERIC_READ = 0x80000000;

		private const uint GENERIC_WRITE = 0x40000000;

		private const int ERROR_SERVICE_SPECIFIC_ERROR = 1066;

		private const int FILE_ATTRIBUTE_NORMAL = 0x80;

		private const int FILE_SHARE_READ = 0x01;

		private const int FILE_SHARE_WRITE = 0x02;

		private const int OPEN_EXISTING = 3;

		#endregion
		
		public static void Run(ServiceBase service)
		{
			Run(new[] { service });
		}

		public static void Run(ServiceBase[] services)
		{
			if (Environment.UserInteractive)
			{
				RunInteractive(services);
			}
			else
			{
				ServiceBase.Run(services);
			}
		}

		public static bool IsLauncher(string[] args)
		{
			// FirstOrDefault returns null for an empty array, so no arguments means false.
			return args.FirstOrDefault() == LAUNCHER_ARGUMENT;
		}

		public static Process StartLauncher(string fileName)
		{
			// With shell execute, the runas verb asks Windows to run the file elevated, which may
			// show a consent prompt.
			var info = new ProcessStartInfo(fileName)
			{
				Arguments = LAUNCHER_ARGUMENT,
				UseShellExecute = true,
				Verb = "runas"
			};
			return Process.Start(info);
		}

		public static int StartService(string name, TimeSpan timeout)
		{
			// Failures of QueryServiceStatus inside the inner catch also propagate here and become
			// ERROR_UNKNOWN.
			try
			{
				// Open the service by its name
				var service = new ServiceController(name);

				// Running, paused and pending states are refused without any attempt to start the
				// service.
				if (service.Status != ServiceControllerStatus.Stopped)
				{
					return ERROR_INVALID_STATE;
				}

				try
				{
					// First attempt to start the service and wait its status to become running. The method throws in case of an exception.
					service.StartAndWait(timeout);

					return ERROR_SUCCESS;
				}
				catch (Exception)
				{
					// Get the extended details of the service
					var serviceStatus = service.QueryServiceStatus();

					// A zero exit code means the start did not complete within the timeout.
					if (serviceStatus.Win32ExitCode == ERROR_SUCCESS)
					{
						return ERROR_TIMEOUT;
					}

					// ERROR_SERVICE_SPECIFIC_ERROR means the real code is in
					// ServiceSpecificExitCode. For example, Win32ExitCode 1066 with a specific
					// code of 5 returns 5, while any other non-zero Win32 code is returned
					// unchanged.
					return serviceStatus.Win32ExitCode == ERROR_SERVICE_SPECIFIC_ERROR
						? serviceStatus.ServiceSpecificExitCode
						: serviceStatus.Win32ExitCode;
				}
			}
			catch (Exception)
			{
				// Might be that the service was not found or another unspecific exception occured
				return ERROR_UNKNOWN;
			}
		}

		private static void RunInteractive(ServiceBase[] services)
		{
			// A zero handle means the process has no console yet. Only then is a console
			// allocated, and it is freed again at the end.
			IntPtr ptr = GetConsoleWindow();
			var created = ptr == IntPtr.Zero;

			if (created)
			{
				AllocConsole();
				// CONOUT$ opens the new console's output buffer. The handle is owned by a
				// SafeFileHandle and installed as Console.Out with AutoFlush, so each write shows
				// at once.
				ptr = CreateFile(
					"CONOUT$", GENERIC_WRITE,
					FILE_SHARE_WRITE, IntPtr.Zero,
					OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);

				if (ptr != IntPtr.Zero)
				{
					Console.SetOut(new StreamWriter(new FileStream(new SafeFileHandle(ptr, true), FileAccess.Write))
					{
						AutoFlush = true
					});
				}
			}

			Console.WriteLine("Services running in interactive mode.");
			Console.WriteLine();

			// OnStart and OnStop are protected, so they are reached through reflection; Invoke
			// still runs each service's override.
			var onStartMethod = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
			var onStopMethod = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);

			foreach (ServiceBase service in services)
			{
				try
				{
					Console.Write("Starting {0}...", service.ServiceName);
					// Each service gets empty arguments, and a failure is logged while the loop
					// goes on. Later services therefore still start, and all services are stopped
					// afterwards in the same order.
					onStartMethod.Invoke(service, new object[] { new string[] { } });
					Console.Write(" success.");
				}
				catch (Exception ex)
				{
					logger.Error("Error during startup!", ex);
					Console.Write(" failed!");
				}
			}

			Console.WriteLine();
			Console.WriteLine();

			Console.WriteLine("Press any key to stop the services and end the process...");
			Console.ReadKey();
			Console.WriteLine();

			foreach (ServiceBase service in services)
			{
				try
				{
					Console.Write("Stopping {0}...", service.ServiceName);
					onStopMethod.Invoke(service, null);
					Console.Write(" success.");
				}
				catch (Exception ex)
				{
					logger.Error("Error during shutdown!", ex);
					Console.Write(" failed!");
				}
			}

			Console.WriteLine();
			Console.WriteLine();
			Console.WriteLine("All services stopped.");
			// Keeps the final messages visible for a second before a created console is freed.
			Thread.Sleep(1000);

			if (created)
			{
				ptr = IntPtr.Zero;
				FreeConsole();
			}
		}
	}
}
