/*
 * Fluent helpers: a cast, a With that runs an action and returns the same object, and a With that
 * maps the object to a result.
 */
using System;

namespace JallaBex.Support
{
    public static class LambdaExtensions
    {
        public static TResult CastTo<TResult>(this object source)
        {
            return (TResult) source;
        }

        public static T With<T>(this T source, Action<T> action) where T : class
        {
            action(source);
            return source;
        }

        public static TResult With<T, TResult>(this T source, Func<T, TResult> action) where T : class
        {
            return action(source);
        }
    }
}
