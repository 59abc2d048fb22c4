/*
 * Adds AppDomain helpers. Typed instance creation takes the assembly and type names from T. Loaded
 * assemblies can be found by simple name or by predicate. An assembly's version is read from the
 * loaded copy, or else from a DLL in the domain's base directory.
 */
namespace JallaBex.Support
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;

	public static class AppDomainExtensions
	{
		#region Methods

		public static T CreateInstanceAndUnwrap<T>(this AppDomain domain)
		{
			var type = typeof(T);
			return (T)domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName);
		}

		public static T CreateInstanceAndUnwrap<T>(this AppDomain domain, object[] activationAttributes)
		{
			var type = typeof(T);
			return (T)domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName, activationAttributes);
		}

		public static Assembly GetAssembly(this AppDomain domain, string name)
		{
			// Compares the simple name with ordinal, case-sensitive string equality.
			return domain.GetAssembly(assembly => assembly.GetName().Name == name);
		}

		public static Assembly GetAssembly(this AppDomain domain, Func<Assembly, bool> predicate)
		{
			// Returns null when no loaded assembly matches.
			return domain.GetAssemblies().FirstOrDefault(predicate);
		}

		public static Version ResolveAssemblyVersion(this AppDomain domain, string assemblyName)
		{
			var assembly = domain.GetAssembly(assemblyName);

			if (assembly != null) { return (assembly.GetName().Version); }

			// Only a file named after the assembly with a ".dll" suffix is considered.
			var path = PathUtils.Combine(domain.BaseDirectory, assemblyName + ".dll");

			if (!File.Exists(path)) { return (null); }

			// Any failure while reading the file's assembly name yields null rather than an
			// exception.
			try { return (AssemblyName.GetAssemblyName(path).Version); }
			catch { return (null); }
		}

		#endregion
	}
}
