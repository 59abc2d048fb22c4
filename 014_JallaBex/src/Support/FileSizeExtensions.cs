/*
 * Formats byte counts as readable sizes; each numeric overload converts to double and delegates to
 * the double version.
 */
using System;

namespace JallaBex.Support
{
    public static class FileSizeExtensions
    {
        public static string ToFileSize(this decimal value, bool si = false, string format = "N2")
        {
            return ToFileSize(Convert.ToDouble(value), si, format);
        }

        public static string ToFileSize(this short value, bool si = false, string format = "N2")
        {
            return ToFileSize(Convert.ToDouble(value), si, format);
        }

        public static string ToFileSize(this int value, bool si = false, string format = "N2")
        {
            return ToFileSize(Convert.ToDouble(value), si, format);
        }

        public static string ToFileSize(this long value, bool si = false, string format = "N2")
        {
            return ToFileSize(Convert.ToDouble(value), si, format);
        }

        public static string ToFileSize(this float value, bool si = false, string format = "N2")
        {
            return ToFileSize(Convert.ToDouble(value), si, format);
        }

        /// <summary>
        /// exp is the whole number of unit powers in size and picks the prefix letter. For example,
        /// 1,500,000 with si false gives unit 1000, exp 2 and "MB", printed as 1.50 MB under N2.
        /// With si true the divisor is 1024 and the suffix becomes KiB, MiB and so on. Sizes below
        /// one unit print as-is with " Byte".
        /// </summary>
        public static string ToFileSize(this double size, bool si = false, string format = "N2")
        {
            int unit = si ? 1024 : 1000;
            if(size < unit) return size + " Byte";
            int exp = (int) (Math.Log(size) / Math.Log(unit));
            string prefix = (si ? "KMGTPE" : "kMGTPE")[exp - 1] + (si ? "iB" : "B");
            return string.Format("{0:" + format + "} {1}", size / Math.Pow(unit, exp), prefix);
        }

        public static string ToFileSize(this ushort value, bool si = false, string format = "N2")
        {
            return ToFileSize(Convert.ToDouble(value), si, format);
        }

        public static string ToFileSize(this uint value, bool si = false, string format = "N2")
        {
            return ToFileSize(Convert.ToDouble(value), si, format);
        }

        public static string ToFileSize(this ulong value, bool si = false, string format = "N2")
        {
            return ToFileSize(Convert.ToDouble(value), si, format);
        }
    }
}
