using System;
using System.Linq;
using System.Reflection;
using JallaBex.Device.API;
using JallaBex.Support;
using static JallaBex.Device.IO.Smartcard.Smartcard;

namespace JallaBex.Device.IO.Smartcard
{
	public abstract class ISO7816 : Smartcard
	{

		public ISO7816(ISmartcardReader reader) : base(reader) { }

		public abstract bool IsSupported(byte[] atr);

		/// <summary>
		/// Builds every ISO7816 implementation of T that has an (ISmartcardReader) constructor and keeps
		/// those matching the ATR; SingleOrDefault throws when two match, and no match gives
		/// NotSupportedException showing the ATR.
		/// </summary>
		public static T CreateInstance<T>(byte[] atr, ISmartcardReader reader) where T : ISmartcard
		{
			T instance = GetImplementations<T>().Where(type => typeof(ISO7816).IsAssignableFrom(type) && type.GetConstructor(new Type[] { typeof(ISmartcardReader) }) != null)
				.Select(type => (ISO7816)Activator.CreateInstance(type, reader))
				.Where(x => x.IsSupported(atr))
				.SingleOrDefault().CastTo<T>();

			if (instance == null)
			{
				throw new NotSupportedException("ATR not supported! (" + atr.ToHexString(string.Empty, " ") + ")");
			}
			return instance;
		}

	}
}
