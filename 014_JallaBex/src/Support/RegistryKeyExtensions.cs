using Microsoft.Win32;

namespace JallaBex.Support
{
	public static class RegistryKeyExtensions
	{
		/// <summary>
		/// False when the value is missing or not of type T (REG_SZ string, REG_MULTI_SZ string[],
		/// REG_DWORD int).
		/// </summary>
		public static bool TryGetValue<T>(this RegistryKey key, string name, out T value)
		{
			var raw = key.GetValue(name);
			if (raw is T)
			{
				value = (T)raw;
				return true;
			}

			value = default(T);
			return false;
		}
	}
}
