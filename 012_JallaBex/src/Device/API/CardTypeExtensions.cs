/*
 * Decides whether a raw input string counts as a QR code: eight-character strings by their shape,
 * longer ones by the configured format.
 */
using System.Text.RegularExpressions;

namespace JallaBex.Device.API
{
    public static class CardTypeExtensions
    {
        private const string BookingNumberPrefix = "P";
        private const string RotatingQrCodePrefix = "0";

        public static bool IsQrcode(this string input, QrcodeFormat format)
        {
            if (input == null)
            {
                return false;
            }

            // "P1234567" passes by its prefix and "1234ABCG" by its G, but "1234ABCD" falls
            // through to the format check.
            if (input.Length == 8) // booking number, qr code, sub card, etc...
            {
                if (input.StartsWith(BookingNumberPrefix) || Regex.IsMatch(input, "[G-Z]"))
                {
                    return true;
                }
            }

            // Xml accepts "0123456789" but not the eight-digit "01234567", and any format other
            // than Xml or Json returns false.
            if (format == QrcodeFormat.Xml)
            {
                // true rotating qr code
                return input.Length > 8 && input.StartsWith(RotatingQrCodePrefix) && Regex.IsMatch(input, "^\\d+$");
            }
            else if (format == QrcodeFormat.Json)
            {
                // true rotating qr code
                return input.StartsWith("{");
            }
        
            return false;
        }
    }
}
