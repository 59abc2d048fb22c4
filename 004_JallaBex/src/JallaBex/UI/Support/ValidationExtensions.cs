/*
 * Runs a bound property's validation rules on demand. ActivateValidation attaches Validate to
 * LostFocus for properties whose metadata defaults to focus-loss updates. Validate pushes the
 * value through the binding so its rules run, then reports whether an error remains.
 */
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace JallaBex.UI.Support
{
    public static class ValidationExtensions
    {
        public static void ActivateValidation(this FrameworkElement element, DependencyProperty property)
        {
            if (!BindingOperations.IsDataBound(element, property))
            {
                return;
            }

            // An explicit trigger leaves updates to the caller, so no handler is attached.
            if (BindingOperations.GetBinding(element, property).UpdateSourceTrigger == UpdateSourceTrigger.Explicit)
            {
                return;
            }

            FrameworkPropertyMetadata metadata = property.GetMetadata(element) as FrameworkPropertyMetadata;

            if (metadata == null)
            {
                return;
            }

            // Only the property metadata's default trigger is checked here, not the binding's own
            // trigger. Calling this twice attaches two handlers.
            if (metadata.DefaultUpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                element.LostFocus += (s, e) => Validate(element, property); ;
            }
        }

        public static bool Validate(this FrameworkElement element, DependencyProperty property)
        {
            // It doesn't make sense to validate a control with not bidings or validations.
            if (!BindingOperations.IsDataBound(element, property))
            {
                return true;
            }

            Binding binding = BindingOperations.GetBinding(element, property);

            // It doesn't make sense to validate a control with not bidings or validations.
            if (!binding.ValidationRules.Any())
            {
                return true;
            }

            BindingExpression expression = BindingOperations.GetBindingExpression(element, property);

            // One-way and one-time bindings never write to the source, so the target is refreshed
            // instead. Every other mode pushes the target value to the source, which runs the
            // rules.
            switch (binding.Mode)
            {
                case BindingMode.OneWay:
                case BindingMode.OneTime:
                    expression.UpdateTarget();
                    break;
                default:
                    expression.UpdateSource();
                    break;
            }

            return !expression.HasError;
        }

    }
}
