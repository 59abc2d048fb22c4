/*
 * Accepts an address made of word, dot or hyphen characters, then an @, then one domain label,
 * then one or more dot-separated suffixes of at least two word characters. A rejected value gets
 * ErrorMessage formatted with that value.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace JallaBex.UI.Validation
{

    /// <summary>
    /// A binding validation rule for ensuring a string is an email address.
    /// </summary>
    public class EmailValidationRule : BindableValidationRule
    {
        private readonly Regex matcher = new Regex(@"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$");

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Null and non-string values are tested as an empty string, which never matches.
            if (matcher.IsMatch(value as string ?? string.Empty))
            {
                return new ValidationResult(true, null);
            }
            else
            {
                return new ValidationResult(false, string.Format(ErrorMessage, value));
            }
        }

    }
}
