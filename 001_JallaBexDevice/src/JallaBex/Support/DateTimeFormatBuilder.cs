using System.Globalization;

namespace JallaBex.Support
{
    /// <summary>
    /// Builds a read-only date format of a culture with other month names.
    /// </summary>
    public class DateTimeFormatBuilder
    {
        private readonly DateTimeFormatInfo format;

        private DateTimeFormatBuilder(CultureInfo culture)
        {
            format = (DateTimeFormatInfo)culture.DateTimeFormat.Clone();
        }

        public static DateTimeFormatBuilder Of(CultureInfo culture)
        {
            return new DateTimeFormatBuilder(culture);
        }

        /// <summary>
        /// Thirteen names, the last one empty; they replace the genitive forms too.
        /// </summary>
        public DateTimeFormatBuilder WithMonthNames(string[] names)
        {
            format.MonthNames = names;
            format.MonthGenitiveNames = names;
            return this;
        }

        public DateTimeFormatBuilder WithAbbreviatedMonthNames(string[] names)
        {
            format.AbbreviatedMonthNames = names;
            format.AbbreviatedMonthGenitiveNames = names;
            return this;
        }

        public DateTimeFormatInfo Get()
        {
            return DateTimeFormatInfo.ReadOnly(format);
        }
    }
}
