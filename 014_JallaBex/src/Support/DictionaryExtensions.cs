using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JallaBex.Support
{
	/// <summary>
	/// Provides extension methods for <see cref="IDictionary{TKey, TValue}"/> instances.
	/// </summary>
	public static class DictionaryExtensions
	{
		/// <summary>
		/// Determines whether the <see cref="IDictionary{TKey, TValue}"/> instance contains the specified value pair.
		/// </summary>
		public static bool Contains<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
		{
			TValue result;

			if (!dictionary.TryGetValue(key, out result))
				return false;

			// Object.Equals handles a stored null value, so a null value matches a stored null.
			return Equals(result, value);
		}

		public static TValue ComputeIfAbsent<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> valueSupplier)
		{
			TValue value;

			// The supplier runs only when the key is missing. If it throws, nothing is added.
			if (!dictionary.TryGetValue(key, out value)) {
				value = valueSupplier();
				dictionary.Add(key, value);
			}

			return value;
		}

		/// <summary>
		/// Performs the specified action on each element.
		/// </summary>
		/// <param name="action">
		/// The action to run on each key-value pair in the <see cref="IDictionary{TKey, TValue}"/> instance.
		/// </param>
		public static void ForEach<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Action<TKey, TValue> action)
		{
			dictionary.ForEach(entry => action(entry.Key, entry.Value));
		}

		/// <summary>
		/// Adds the specified key and value to the dictionary. if the specified value
		/// is null, the key entry will be removed from the dictionary.
		/// </summary>
		public static void Put<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
		{
			dictionary.Put(key, value, null);
		}

		/// <summary>
		/// Adds the specified key and value to the dictionary. If the specified value
		/// is null, the key entry will be removed from the dictionary.
		/// </summary>
		/// <param name="action">A call back invoked with the existing value before it is replaced.</param>
		public static void Put<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value, Action<TValue> action)
		{
			// For a value type this test is never true, so such values are never removed, only
			// added or replaced.
			if (value == null) {
				dictionary.Remove(key);
				return;
			}

			if (dictionary.ContainsKey(key)) {
				// The callback sees the old value before it is overwritten. It is not called for a
				// new key or for removal.
				if (action != null)
					action(dictionary[key]);

				dictionary[key] = value;
				return;
			}

			dictionary.Add(key, value);
		}

		/// <summary>
		/// Removes the value with the specified key from the generic dictionary and
		/// returns it through <paramref name="value"/>, if the value is present.
		/// </summary>
		public static bool Remove<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, out TValue value)
		{
			// Returns false, with value set to default, when the key is absent. The value is
			// captured before removal.
			return dictionary.TryGetValue(key, out value) && dictionary.Remove(key);
		}

		/// <summary>
		/// Projects each pair of an enumerable sequence into a new form.
		/// </summary>
		/// <typeparam name="TKey">The type of the key.</typeparam>
		/// <typeparam name="TValue">The type of the value.</typeparam>
		/// <typeparam name="TResult">The type of the result.</typeparam>
		/// <param name="selector">A transform function to apply to each key-value pair.</param>
		/// <returns>
		/// A sequence of type <typeparamref name="TResult"/> whose elements are the result of invoking the
		/// transform function on each key-value pair of the source dictionary.
		/// </returns>
		public static IEnumerable<TResult> Select<TKey, TValue, TResult>(this IDictionary<TKey, TValue> dictionary, Func<TKey, TValue, TResult> selector)
		{
			// The one-argument lambda binds to Enumerable.Select, not to this overload. Evaluation
			// is deferred.
			return dictionary.Select(entry => selector(entry.Key, entry.Value));
		}

		/// <summary>
		/// Gets the key corresponding to the specified value in the specified dictionary.
		/// </summary>
		public static bool TryGetKey<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue value, out TKey result)
		{
			// This is a linear scan that returns the first match in enumeration order. When
			// several keys hold equal values, which key is returned depends on the dictionary's
			// ordering.
			foreach (var entry in dictionary) {
				if (Equals(entry.Value, value)) {
					result = entry.Key;
					return true;
				}
			}

			result = default(TKey);

			return false;
		}

		// Typed reads of the back end's configuration and parameter maps. A value is converted to
		// the asked type: JSON tokens through Json.NET, enums by name or number, strings through the
		// type's converter, other values through Convert. A null value reads as default(T).

		/// <summary>
		/// Throws KeyNotFoundException when the key is missing.
		/// </summary>
		public static T GetValue<T>(this IDictionary<string, object> dictionary, string key)
		{
			return ConvertValue<T>(dictionary[key]);
		}

		public static T TryGetValue<T>(this IDictionary<string, object> dictionary, string key, T defaultValue = default(T))
		{
			T result;
			return dictionary.TryGetValue(key, out result) ? result : defaultValue;
		}

		public static T TryGetValue<T>(this IDictionary<string, object> dictionary, string key, Func<T> defaultSupplier)
		{
			T result;
			return dictionary.TryGetValue(key, out result) ? result : defaultSupplier();
		}

		public static bool TryGetValue<T>(this IDictionary<string, object> dictionary, string key, out T result)
		{
			object value;
			if (dictionary == null || !dictionary.TryGetValue(key, out value))
			{
				result = default(T);
				return false;
			}

			result = ConvertValue<T>(value);
			return true;
		}

		private static T ConvertValue<T>(object value)
		{
			if (value == null || value is T)
				return (T)value;

			var token = value as JToken;
			if (token != null)
				return token.ToObject<T>();

			var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			var text = value as string;

			if (type.IsEnum)
				return (T)(text != null ? Enum.Parse(type, text, true) : Enum.ToObject(type, value));

			if (text != null)
				return (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

			if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
				return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

			return JToken.FromObject(value).ToObject<T>();
		}
	}
}
