using System;

namespace JallaBex.Support
{
	/// <summary>
	/// Optional-style helpers for nullable values: a null value stays null through Map and Or and
	/// is replaced by OrElse and OrElseGet.
	/// </summary>
	public static class NullableExtensions
	{
		public static TResult? Map<T, TResult>(this T? value, Func<T, TResult> mapper)
			where T : struct
			where TResult : struct
		{
			return value.HasValue ? mapper(value.Value) : (TResult?)null;
		}

		public static T? Or<T>(this T? value, Func<T?> other) where T : struct
		{
			return value.HasValue ? value : other();
		}

		public static T OrElse<T>(this T? value, T other) where T : struct
		{
			return value ?? other;
		}

		public static T OrElseGet<T>(this T? value, Func<T> other) where T : struct
		{
			return value ?? other();
		}

		public static T? OrElseNull<T>(this T? value) where T : struct
		{
			return value;
		}

		public static bool HasValue<T>(this T? value, T expected) where T : struct
		{
			return value.HasValue && value.Value.Equals(expected);
		}
	}
}
