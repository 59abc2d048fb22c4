using JallaBex.UI.Support;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace JallaBex.UI.Validation
{

    /// <summary>
    /// Base class for validation rules that need to support binding and can be useful in view models.
    ///
    /// If the <see cref="ErrorMessage" /> property for a rule instance is data bound and the data changes
    /// then the target that the rule is bound to will also be validated, which can be useful when the error
    /// message depends on other view model (or form) properties.
    /// </summary>
    public abstract class BindableValidationRule : DependencyObject
    {

        /// <summary>
        /// Registered with OnPropertyChanged, so any change to the message, including one arriving
        /// through a binding, re-runs validation on the target.
        /// </summary>
        public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register("ErrorMessage", typeof(string), typeof(BindableValidationRule), new PropertyMetadata(null, OnPropertyChanged));

        /// <summary>
        /// RawProposedValue runs the rule before conversion, so it sees the value as typed. The
        /// markup extension copies both settings into its wrapper when it builds it, so later
        /// changes are not picked up.
        /// </summary>
        public BindableValidationRule()
        {
            ValidationStep = ValidationStep.RawProposedValue;
            ValidatesOnTargetUpdated = false;
        }
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        public string ErrorMessage
        {
            get { return (string)GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }
        /// <summary>
        /// Whenever data is bound, re-validate the target that this rule is bound to.
        /// </summary>
        /// <param name="d">The data bound rule to re-validate.</param>
        /// <param name="e">Cotains the old value and new values from the data binding change.</param>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast holds because the property is registered only with BindableValidationRule
            // as owner.
            BindableValidationRule rule = (BindableValidationRule)d;

            // Target stays null until the markup extension's ProvideValue sets it, and it may not
            // be a FrameworkElement; in both cases the change only updates the message.
            FrameworkElement element = rule.Target as FrameworkElement;

            if (element != null)
            {
                // Force this rule to be re-validated.
                element.Validate(rule.TargetProperty);
            }
        }

        /// <summary>
        /// Set by the Binding markup extension. A rule holds one target, the last one assigned.
        /// </summary>
        internal DependencyObject Target { get; set; }

        internal DependencyProperty TargetProperty { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating if this validation rule should run when the target is updated.
        /// </summary>
        public bool ValidatesOnTargetUpdated { get; set; }

        /// <summary>
        /// Gets or sets the validation step.
        /// </summary>
        /// <value>
        /// The validation step.
        /// </value>
        public ValidationStep ValidationStep { get; set; }

        /// <summary>
        /// When overridden in a derived class, performs validation checks on a value.
        /// </summary>
        /// <param name="value">The value from the binding target to check.</param>
        /// <param name="cultureInfo">The culture to use in this rule.</param>
        /// <returns>
        /// A <see cref="T:System.Windows.Controls.ValidationResult" /> object.
        /// </returns>
        public abstract ValidationResult Validate(object value, CultureInfo cultureInfo);

    }
}
