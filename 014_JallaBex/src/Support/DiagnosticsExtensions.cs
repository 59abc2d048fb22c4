/*
 * Exposes a file's version description as its assembly title.
 */
using System.Diagnostics;

namespace JallaBex.Support
{
	public static class DiagnosticsExtensions
	{
		public static string GetAssemblyTitle(this FileVersionInfo info)
		{
			return info.FileDescription;
		}
	}
}
