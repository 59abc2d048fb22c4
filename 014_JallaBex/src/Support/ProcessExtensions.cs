using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JallaBex.Support
{
	public static class ProcessExtensions
	{
		private const int WM_QUIT = 0x0012;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool PostThreadMessage(int threadId, int message, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// The path of the process's executable.
		/// </summary>
		public static string GetModuleFileName(this Process process)
		{
			return process.MainModule.FileName;
		}

		/// <summary>
		/// Posts WM_QUIT to every thread of the process, which ends their message loops.
		/// </summary>
		public static void PostQuit(this Process process)
		{
			foreach (ProcessThread thread in process.Threads)
				PostThreadMessage(thread.Id, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
		}
	}
}
