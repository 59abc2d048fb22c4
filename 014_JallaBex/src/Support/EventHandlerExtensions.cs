/*
 * Raises events only when handlers exist, and subscribes a typed handler to PropertyChanged for
 * one property chosen by a lambda. The PropertyChangedEventHandler overload of Raise sends
 * PropertyChangedEventArgs<T> carrying the old and new values. RegisterPropertyChanged passes such
 * args straight through to its typed handler.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace JallaBex.Support
{
    public static class EventHandlerExtensions
    {
        public static void Raise(this EventHandler handler, object sender, EventArgs e)
        {
            handler?.Invoke(sender, e);
        }

        public static void Raise<T>(this EventHandler<T> handler, object sender, T e) where T: EventArgs
        {
            handler?.Invoke(sender, e);
        }

        /// <summary>
        /// propertyName defaults to the calling member's name through CallerMemberName; an
        /// explicitly passed null is rejected.
        /// </summary>
        public static void Raise<T>(this PropertyChangedEventHandler handler, object sender, T oldValue, T newValue, [CallerMemberName] string propertyName = null)
        {
            if(propertyName == null) throw new ArgumentException("The parameter '" + nameof(propertyName) + "' must not be null or empty.", nameof(propertyName));

            handler?.Invoke(sender, new PropertyChangedEventArgs<T>(propertyName, oldValue, newValue));
        }

        public static void RegisterPropertyChanged<TSource, TProperty>(this TSource source, Expression<Func<TSource, TProperty>> expression, PropertyChangedEventHandler<TProperty> handler) where TSource : INotifyPropertyChanged
        {
            // Only a direct member access such as x => x.Name is accepted; a body with a
            // conversion or method call is rejected.
            var memberExpression = expression.Body as MemberExpression;
            if(memberExpression == null)
            {
                throw new ArgumentException($"The expression '{expression}' does not refer to a field or property.");
            }

            var propertyInfo = memberExpression.Member as PropertyInfo;
            if(propertyInfo == null)
            {
                throw new ArgumentException($"The expression '{expression}' refers to a field, not a property.");
            }

            var propertyName = propertyInfo.Name;
            source.PropertyChanged += (sender, e) =>
            {
                // Events raised with plain PropertyChangedEventArgs still reach the handler, but
                // with default old and new values.
                if(e.PropertyName == propertyName)
                    handler(sender, e as PropertyChangedEventArgs<TProperty> ?? new PropertyChangedEventArgs<TProperty>(e.PropertyName, default(TProperty), default(TProperty)));
            };
        }
    }
}
