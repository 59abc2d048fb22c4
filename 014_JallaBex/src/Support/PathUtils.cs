using System.IO;

namespace JallaBex.Support
{
	public static class PathUtils
	{
		/// <summary>
		/// Path.Combine over any number of parts.
		/// </summary>
		public static string Combine(params string[] paths)
		{
			return Path.Combine(paths);
		}
	}
}
