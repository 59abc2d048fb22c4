using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace JallaBex.UI.Validation
{

    /// <summary>
    /// A binding validation rule for ensuring a string non empty (not null and not whitespace).
    /// </summary>
    public class NotEmptyValidationRule : BindableValidationRule
    {

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Values that are not strings count as empty, because the as-cast gives null.
            if (!string.IsNullOrWhiteSpace(value as string))
            {
                return new ValidationResult(true, null);
            }
            else
            {
                // ErrorMessage may contain {0}, which receives the rejected value.
                return new ValidationResult(false, string.Format(ErrorMessage, value));
            }
        }
    }
}
