using System;
using System.Threading;

namespace JallaBex.Support
{
    public static class LazyUtils
    {
        /// <summary>
        /// Creates a Lazy that already holds value; reading Value once marks it as created.
        /// </summary>
        public static Lazy<T> FromValue<T>(T value)
        {
            var lazy = new Lazy<T>(() => value, LazyThreadSafetyMode.None);
            var unused = lazy.Value;

            return lazy;
        }
    }
}
