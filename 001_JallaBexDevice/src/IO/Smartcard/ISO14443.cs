/*
 * Empty abstract Smartcard subclass for ISO 14443 cards whose constructor only forwards the
 * reader.
 */
using JallaBex.Support;
using static JallaBex.Device.IO.Smartcard.Smartcard;

namespace JallaBex.Device.IO.Smartcard
{
	public abstract class ISO14443 : Smartcard
	{

		public ISO14443(ISmartcardReader reader) : base(reader) { }

	}
}
