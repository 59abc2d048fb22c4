/*
 * Maps enum values to and from names, where a member's name is its EnumMemberAttribute value if it
 * has one and its field name otherwise. GetName, Parse and TryParse all use ResolveEnumName, so
 * formatting and parsing agree on the same names. Parsing first matches these resolved names
 * ignoring case. Only if that finds nothing does it fall back to Enum.Parse or Enum.TryParse.
 * GetValues also accepts classes that expose public static fields of their own type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace JallaBex.Support
{
    public static class EnumUtils
    {
        public static string GetName<T>(T value) where T : struct
        {
            return GetName(typeof(T), value);
        }

        public static string GetName(Type enumType, object value)
        {
            if(!enumType.IsEnum) throw new ArgumentException("Type is not an enum!");

            if(value == null) throw new ArgumentNullException("value");

            // For a defined value ToString gives the member name. For an undefined number or a
            // flags combination such as "A, B", GetField returns null and that string is returned
            // unchanged.
            string name = value.ToString();
            FieldInfo field = enumType.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            if(field != null)
                name = ResolveEnumName(field);

            return name;
        }

        public static IEnumerable<T> GetValues<T>()
        {
            Type enumType = typeof(T);

            if(enumType.IsEnum) return enumType.GetEnumValues().Cast<T>();

            if(enumType.IsClass)
            {
                // The LINQ query is lazy, so Any() and the caller's enumeration each read the
                // fields again.
                var values = enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                                     .Where(field => field.FieldType == enumType)
                                     .Select(enumValue => (T) enumValue.GetValue(null));

                if(values.Any()) return values;
            }

            throw new ArgumentException("Type is not an enum!");
        }

        public static T Parse<T>(string value) where T : struct
        {
            return (T) Parse(typeof(T), value);
        }

        public static object Parse(Type enumType, string value)
        {
            if(!enumType.IsEnum) throw new ArgumentException("Type is not an enum!");

            if(value == null) throw new ArgumentNullException("value");

            object result = ResolveByName(enumType, value);

            if(result == null)
                result = Enum.Parse(enumType, value, true);

            return result;
        }

        public static bool TryParse<T>(string value, out T result) where T : struct
        {
            if(!typeof(T).IsEnum) throw new ArgumentException("Type is not an enum!");

            if(value == null) throw new ArgumentNullException("value");

            var resolve = ResolveByName(typeof(T), value);
            if(resolve != null)
            {
                result = (T) resolve;

                return true;
            }

            // Enum.TryParse covers plain member names and numeric strings such as "2".
            return Enum.TryParse(value, true, out result);
        }

        /// <summary>
        /// Yields the value of the member whose resolved name equals value ignoring case, or null
        /// if none does. SingleOrDefault throws InvalidOperationException if two members resolve to
        /// the same name.
        /// </summary>
        private static object ResolveByName(Type enumType, string value)
        {
            return Enum.GetNames(enumType)
                       .Select(name => enumType.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
                       .Where(field => string.Equals(ResolveEnumName(field), value, StringComparison.OrdinalIgnoreCase))
                       .Select(field => field.GetValue(null))
                       .SingleOrDefault();
        }

        /// <summary>
        /// A null attribute Value also falls back to the field name through ??.
        /// </summary>
        private static string ResolveEnumName(FieldInfo field)
        {
            return field.GetCustomAttributes(typeof(EnumMemberAttribute), true)
                        .Cast<EnumMemberAttribute>()
                        .Select(a => a.Value)
                        .SingleOrDefault()
                   ?? field.Name;
        }
    }
}
