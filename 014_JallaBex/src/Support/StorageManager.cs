/*
 * Builds per-application data folders from a root and the entry assembly's title, with the company
 * and version from ApplicationInfo. The two properties differ only in their root folder,
 * machine-wide or per-user.
 */
using System;
using System.Reflection;

namespace JallaBex.Support
{
	/// <summary>
	/// The application's data folders, laid out as root\company\title\version.
	/// </summary>
	public static class StorageManager
	{
		public static string CommonApplicationData => GetFolderPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

		public static string AppDataPath => GetFolderPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

		public static string GetFolderPath(string root, string title, string company, string version)
		{
			// The arguments are passed in the order root, title, company, version, but the path
			// puts company before title.
			return PathUtils.Combine(root, company, title, version);
		}

		private static string GetFolderPath(string root)
		{
			// GetEntryAssembly can return null, for example under an unmanaged host, and then this
			// assembly is used.
			var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? assembly.GetName().Name;

			return GetFolderPath(root, title, ApplicationInfo.Company, ApplicationInfo.Version);
		}
	}
}
