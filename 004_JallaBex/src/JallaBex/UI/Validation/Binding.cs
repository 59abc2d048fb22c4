using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Globalization;

namespace JallaBex.UI.Validation
{
    /// <summary>
    /// A markup extension wrapping a binding that allows adding bindable validation rules.
    /// </summary>
    public class Binding : MarkupExtension
    {
        /// <summary>
        /// Every public property below forwards to this inner binding, which produces the actual
        /// expression in ProvideValue. This class shares the name of System.Windows.Data.Binding,
        /// so the WPF type is written fully qualified here.
        /// </summary>
        private readonly System.Windows.Data.Binding binding = new System.Windows.Data.Binding();
        /// <summary>
        /// Rules collected from XAML are turned into wrappers only when ProvideValue runs.
        /// </summary>
        private readonly List<BindableValidationRule> rules = new List<BindableValidationRule>();

        /// <summary>
        /// A class to wrap the <see cref="BindableValidationRule" /> instances. Each rule must have a
        /// corresponding <see cref="ValidationWrapper" />.
        /// </summary>
        private sealed class ValidationWrapper : ValidationRule
        {

            private readonly BindableValidationRule rule;

            /// <summary>
            /// Initializes a new instance of the <see cref="ValidationWrapper"/> class.
            /// </summary>
            /// <param name="rule">The rule.<see cref="BindableValidationRule"/>
            /// The  <see>
            ///         <cref>ValidatesOnTargetUpdated</cref>
            ///     </see>
            /// and  <see>
            ///         <cref>ValidationStep</cref>
            ///     </see>
            /// properties for this <see cref="ValidationWrapper"/> rule will be taken from the specified rule.
            /// </param>
            public ValidationWrapper(BindableValidationRule rule) : base(rule.ValidationStep, rule.ValidatesOnTargetUpdated)
            {
                this.rule = rule;
            }

            /// <summary>
            /// Delegates to the bindable rule, so its current ErrorMessage is read at validation
            /// time, not when the wrapper was built.
            /// </summary>
            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                return rule.Validate(value, cultureInfo);
            }

        }

        /// <summary>
        /// Gets or sets an object that provides application-specific information for use in the binding operation.
        /// </summary>
        [DefaultValue(null)]
        public object AsyncState
        {
            // These setters must run before ProvideValue, since WPF rejects changes to a binding
            // once it has been used.
            get => binding.AsyncState;
            set => binding.AsyncState = value;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether to resolve the source directly or to use the data context.
        /// </summary>
        [DefaultValue(false)]
        public bool BindsDirectlyToSource
        {
            get => binding.BindsDirectlyToSource;
            set => binding.BindsDirectlyToSource = value;
        }

        /// <summary>
        /// Gets or sets the converter to use.
        /// </summary>
        [DefaultValue(null)]
        public IValueConverter Converter
        {
            get => binding.Converter;
            set => binding.Converter = value;
        }

        /// <summary>
        /// Gets or sets a culture in which to evaluate the converter.
        /// </summary>
        [TypeConverter(typeof(CultureInfoIetfLanguageTagConverter)), DefaultValue(null)]
        public System.Globalization.CultureInfo ConverterCulture
        {
            get => binding.ConverterCulture;
            set => binding.ConverterCulture = value;
        }

        /// <summary>
        /// Gets or sets a parameter to pass to the <see cref="System.Windows.Data.IValueConverter"/> converter.
        /// </summary>
        [DefaultValue(null)]
        public object ConverterParameter
        {
            get => binding.ConverterParameter;
            set => binding.ConverterParameter = value;
        }

        /// <summary>
        /// Gets or sets the name of the element to use as the binding source object.
        /// </summary>
        [DefaultValue(null)]
        public string ElementName
        {
            get => binding.ElementName;
            set => binding.ElementName = value;
        }

        /// <summary>
        /// Gets or sets the value to use when the binding is unable to return a value.
        /// </summary>
        [DefaultValue(null)]
        public object FallbackValue
        {
            get => binding.FallbackValue;
            set => binding.FallbackValue = value;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether reevaluation is allowed after you set a valid binding.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is asynchronous; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(false)]
        public bool IsAsync
        {
            get => binding.IsAsync;
            set => binding.IsAsync = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the binding mode.
        /// </summary>
        [DefaultValue(System.Windows.Data.BindingMode.Default)]
        public BindingMode Mode
        {
            get => binding.Mode;
            set => binding.Mode = value;
        }

        /// <summary>
        ///  Gets or sets a value that indicates whether the binding engine notifies when it transfers a value to the source.
        /// </summary>
        [DefaultValue(false)]
        public bool NotifyOnSourceUpdated
        {
            get => binding.NotifyOnSourceUpdated;
            set => binding.NotifyOnSourceUpdated = value;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the binding engine notifies when it transfers a value to the binding target.
        /// </summary>
        [DefaultValue(false)]
        public bool NotifyOnTargetUpdated
        {
            get => binding.NotifyOnTargetUpdated;
            set => binding.NotifyOnTargetUpdated = value;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the <see cref="System.Windows.Data.Binding.ValidationError"/> event is raised on the bound element when a validation error occurs in the source update.
        /// </summary>
        [DefaultValue(false)]
        public bool NotifyOnValidationError
        {
            get => binding.NotifyOnValidationError;
            set => binding.NotifyOnValidationError = value;
        }

        /// <summary>
        /// Gets or sets the path to the binding source property or binding source object.
        /// </summary>
        [DefaultValue(null)]
        public PropertyPath Path
        {
            get => binding.Path;
            set => binding.Path = value;
        }

        /// <summary>
        /// Gets or sets an object that you can use to specify the binding source object to search for.
        /// </summary>
        [DefaultValue(null)]
        public RelativeSource RelativeSource
        {
            get => binding.RelativeSource;
            set => binding.RelativeSource = value;
        }

        /// <summary>
        /// Gets or sets the object to use as the binding source.
        /// </summary>
        [DefaultValue(null)]
        public object Source
        {
            get => binding.Source;
            set => binding.Source = value;
        }

        /// <summary>
        /// Gets or sets an object that is called whenever updating the value from target back to source raises an exception.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public UpdateSourceExceptionFilterCallback UpdateSourceExceptionFilter
        {
            get => binding.UpdateSourceExceptionFilter;
            set => binding.UpdateSourceExceptionFilter = value;
        }

        /// <summary>
        /// Gets or sets a value that determines the timing of binding source updates.
        /// </summary>
        [DefaultValue(System.Windows.Data.UpdateSourceTrigger.Default)]
        public UpdateSourceTrigger UpdateSourceTrigger
        {
            get => binding.UpdateSourceTrigger;
            set => binding.UpdateSourceTrigger = value;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether to include the <see cref="System.Windows.Controls.DataErrorValidationRule"/>.
        /// </summary>
        [DefaultValue(false)]
        public bool ValidatesOnDataErrors
        {
            get => binding.ValidatesOnDataErrors;
            set => binding.ValidatesOnDataErrors = value;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether to include the <see cref="System.Windows.Controls.ExceptionValidationRule"/>.
        /// </summary>
        [DefaultValue(false)]
        public bool ValidatesOnExceptions
        {
            get => binding.ValidatesOnExceptions;
            set => binding.ValidatesOnExceptions = value;
        }

        /// <summary>
        /// Gets or sets an XPath query that returns the value on the XML binding source to use.
        /// </summary>
        [DefaultValue(null)]
        public string XPath
        {
            get => binding.XPath;
            set => binding.XPath = value;
        }

        /// <summary>
        /// Gets the collection of <see cref="BindableValidationRule"/> instances to use for validation.
        /// </summary>
        [DefaultValue(null)]
        public List<BindableValidationRule> Rules => rules;

        /// <summary>
        /// Wires each rule to the element and property this extension is applied to, then lets the
        /// inner binding produce the expression. Each call adds one new wrapper per rule to the
        /// inner binding.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {

            // Get the target that the extension is being evaluated on.
            IProvideValueTarget target = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));

            // Either cast yields null when the target is not a dependency object or dependency
            // property, as inside templates. The rules then have no element, and message changes
            // do not trigger re-validation.
            DependencyObject elementTarget = target.TargetObject as DependencyObject;
            DependencyProperty propertyTarget = target.TargetProperty as DependencyProperty;

            // A rule instance shared by two bindings keeps only the target set last.
            foreach (BindableValidationRule rule in Rules)
            {
                rule.Target = elementTarget;
                rule.TargetProperty = propertyTarget;
                // Wrappers go after any rules already on the inner binding, and WPF runs rules of
                // the same step in collection order.
                binding.ValidationRules.Add(new ValidationWrapper(rule));
            }

            // Return the result from the real binding provider.
            return binding.ProvideValue(serviceProvider);

        }

    }
}
