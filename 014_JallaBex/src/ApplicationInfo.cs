namespace JallaBex
{
	using System;
	using System.Linq;
	using System.Reflection;

	public class ApplicationInfo
	{
		#region Fields

		private static string assemblyName;
		private static string company;
		private static string copyright;
		private static string productName;
		private static string version;

		#endregion

		#region Properties

		/// <summary>
		/// The ?? pattern caches only non-null results, so a getter that returns null runs again on
		/// the next read. There is no lock, so simultaneous first reads may each compute the value.
		/// </summary>
		public static string AssemblyName => ApplicationInfo.assemblyName ?? (ApplicationInfo.assemblyName = GetAssemblyName());
		public static string Company => ApplicationInfo.company ?? (ApplicationInfo.company = GetCompany());
		public static string Copyright => ApplicationInfo.copyright ?? (ApplicationInfo.copyright = GetCopyright());
		public static string ProductName => ApplicationInfo.productName ?? (ApplicationInfo.productName = GetProductName());
		public static string Version => ApplicationInfo.version ?? (ApplicationInfo.version = GetVersion());

		public static string BrandAssemblyPrefix => "JallaBex";
		public static string DownloadServer => "download.jallabex.example";
		public static string ProductBrand => "JallaBex";
		public static string SupportEmail => "support@jallabex.example";

		#endregion

		#region Methods

		private static string GetAssemblyName()
		{
			var assembly = Assembly.GetEntryAssembly();
			// GetEntryAssembly returns null when the process was not started from a managed
			// executable.
			if (assembly == null) { assembly = Assembly.GetCallingAssembly(); }
			return assembly.GetName().Name;
		}

		private static string GetCompany()
		{
			// Normally obtained via AssemblyCompanyAttribute, but use EntryPoint as fallback.

			var assembly = Assembly.GetEntryAssembly();
			if (assembly == null) { assembly = Assembly.GetCallingAssembly(); }

			var attributes = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
			// Only the first company attribute is used when several are present.
			if (attributes != null && attributes.Length > 0) { return ((AssemblyCompanyAttribute)attributes[0]).Company; }

			var entryPoint = assembly.EntryPoint;
			var type = entryPoint != null ? entryPoint.DeclaringType : null;

			// When there is no attribute, the first namespace segment of the entry point's type is
			// used instead. For example, "Foo.Bar.App" gives "Foo", and a namespace without a dot
			// is returned whole.
			if (type != null && !String.IsNullOrEmpty(type.Namespace))
			{
				var dotPosition = type.Namespace.IndexOf('.');

				if (dotPosition == -1) { return type.Namespace; }

				return type.Namespace.Substring(0, dotPosition);
			}

			// This is reached when there is no entry point or its type has no namespace.
			return assembly.GetName().Name;
		}

		private static string GetCopyright()
		{
			var assembly = Assembly.GetEntryAssembly();
			if (assembly == null) { assembly = Assembly.GetCallingAssembly(); }

			return ((AssemblyCopyrightAttribute)assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false).Single()).Copyright;
		}

		private static string GetProductName()
		{
			var assembly = Assembly.GetEntryAssembly();
			if (assembly == null) { assembly = Assembly.GetCallingAssembly(); }

			return ((AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false).Single()).Product;
		}

		private static string GetVersion()
		{
			// Normally obtained via AssemblyVersionAttribute, but use Version as fallback.

			var assembly = Assembly.GetEntryAssembly();
			if (assembly == null) { assembly = Assembly.GetCallingAssembly(); }

			var attributes = assembly.GetCustomAttributes(typeof(AssemblyVersionAttribute), false);
			if (attributes != null && attributes.Length > 0) { return ((AssemblyVersionAttribute)attributes[0]).Version; }

			return assembly.GetName().Version.ToString();
		}

		#endregion
	}
}
