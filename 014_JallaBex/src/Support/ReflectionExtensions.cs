/*
 * Reflection helpers that create instances, read attributes and search for nested types. The
 * nested-type searches walk from the given type up its BaseType chain and return the first hit, so
 * a match on a derived type hides one on a base type. The attribute-based searches share
 * CheckFilter for the type test and HasCustomAttribute for the attribute test.
 */
using System;
using System.Linq;
using System.Reflection;

namespace JallaBex.Support {
	public static class ReflectionExtensions {
		public static T CreateInstance<T>(this Type type) {
			// The check comes first so that a type which is not a T fails here with
			// ArgumentException, rather than as an InvalidCastException after the instance is
			// built.
			if (!typeof(T).IsAssignableFrom(type))
				throw new ArgumentException(string.Format("Type '{0}' can not be assigned from an instance of type '{1}'", typeof(T), type));

			return (T)Activator.CreateInstance(type);
		}

		public static T[] GetCustomAttributes<T>(this MemberInfo info) {
			return info.GetCustomAttributes(typeof(T), true).Cast<T>().ToArray();
		}

		/// <summary>
		/// Value types come back boxed with their zero value; for example, typeof(int) gives 0. A
		/// null type, a reference type or void gives null.
		/// </summary>
		public static Object GetDefaultValue(this Type type) {
			// reference types
			if (type == null || !type.IsValueType || type == typeof(void))
				return null;

			// value types
			return Activator.CreateInstance(type);
		}

		public static Type[] GetParameterTypes(this MethodInfo info) {
			return info.GetParameters().Select(parameter => parameter.ParameterType).ToArray();
		}

		public static Type GetNestedTypeRecursive(this Type type, string name) {
			return GetNestedTypeRecursive(type, name, false);
		}

		public static Type GetNestedTypeRecursive(this Type type, string name, bool throwOnError) {
			// The nearest class in the base chain wins; GetNestedType(name) only finds public
			// nested types.
			for (var current = type; current != null; current = current.BaseType) {
				var nested = current.GetNestedType(name);
				if (nested != null)
					return nested;
			}

			if (throwOnError)
				throw new TypeLoadException(string.Format("Could not find nested type '{0}' for type '{1}'", name, type.FullName));

			return null;
		}

		public static Type GetNestedTypeWithAttributeRecursive<A>(this Type type, Predicate<A> predicate, bool throwOnError) where A : Attribute {
			return GetNestedTypeWithAttributeRecursive(type, null, predicate, throwOnError);
		}

		public static Type GetNestedOfTypeWithAttributeRecursive<T, A>(this Type type, Predicate<A> predicate, bool throwOnError) where A : Attribute {
			return GetNestedTypeWithAttributeRecursive(type, t => typeof(T).IsAssignableFrom(t), predicate, throwOnError);
		}

		private static Type GetNestedTypeWithAttributeRecursive<A>(Type type, Predicate<Type> filter, Predicate<A> predicate, bool throwOnError) where A : Attribute {
			// At each level the type itself is tested before its nested types, so a matching
			// container is returned ahead of any nested match.
			for (var current = type; current != null; current = current.BaseType) {
				// check container for attribute
				if (CheckFilter(current, filter) && HasCustomAttribute(current, predicate, true))
					return current;

				// check nested types for attribute
				var nested = current.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)
				                    .SingleOrDefault(x => !x.IsAbstract && CheckFilter(x, filter) && HasCustomAttribute(x, predicate, true));
				// The SingleOrDefault above throws InvalidOperationException when two non-abstract
				// nested types at one level both match; abstract nested types are skipped.
				if (nested != null)
					return nested;
			}

			if (throwOnError) {
				var name = typeof(A).FullName;
				throw new TypeLoadException(string.Format("Could not find nested type with attribute '{0}' for type '{1}'", name, type.FullName));
			}

			return null;
		}

		public static bool HasCustomAttribute<T>(this Type t, Predicate<T> predicate, bool inherit) where T : Attribute {
			// SingleOrDefault throws when more than one T is found, and the predicate runs only
			// when exactly one is present.
			var attribute = t.GetCustomAttributes<T>().SingleOrDefault();
			if (attribute == null)
				return false;

			return predicate.Invoke(attribute);
		}

		public static void WithCustomAttribute<T>(this ParameterInfo info, Action<T> action) where T : Attribute {
			// Only attributes declared on the parameter itself are read, and the action is skipped
			// when there is none.
			var attribute = (T)info.GetCustomAttributes(typeof(T), false).SingleOrDefault();
			if (attribute != null)
				action.Invoke(attribute);
		}

		private static bool CheckFilter<T>(T item, Predicate<T> filter) {
			// A null filter accepts every item, which is how
			// GetNestedTypeWithAttributeRecursive<A> searches without a type restriction.
			return filter == null || filter.Invoke(item);
		}
	}
}
