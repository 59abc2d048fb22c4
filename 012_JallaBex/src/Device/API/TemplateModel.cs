/*
 * Ordered list of key/value pairs used as a template model. Add rejects a key already present and
 * silently drops null or empty-string values. Enumeration, ForEach, Keys and Values all follow
 * insertion order. The nested Customer and ProductVariant classes are plain holders with string
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JallaBex.Device.API
{
    public class TemplateModel : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// A list, not a dictionary, so entries keep the order in which they were added.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> model;

        public TemplateModel()
        {
            model = new List<KeyValuePair<string, object>>();
        }

        public void Add(string key, object value)
        {
            // The duplicate check only sees stored entries. For example, Add("a", "") followed by
            // Add("a", "x") succeeds, while Add("a", "x") twice throws.
            if (model.Any(entry => entry.Key == key))
            {
                throw new InvalidOperationException("Duplicate key!");
            }

            // Only null and the empty string count as empty; values such as 0 or false are kept.
            if (!IsNullOrEmpty(value))
            {
                model.Add(new KeyValuePair<string, object>(key, value));
            }
        }

        public void ForEach(Action<string, object> action)
        {
            model.ForEach(entry => action(entry.Key, entry.Value));
        }

        public IEnumerable<string> Keys
        {
            get
            {
                // Lazy projection: it reflects entries added after the property was read.
                return model.Select(pair => pair.Key);
            }
        }

        public IEnumerable<object> Values
        {
            get
            {
                return model.Select(pair => pair.Value);
            }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return model.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return model.GetEnumerator();
        }

        /// <summary>
        /// Checks for a string first, so "" is treated as empty, while null falls through to the
        /// null comparison.
        /// </summary>
        private static bool IsNullOrEmpty(object value)
        {
            if (value is string)
            {
                return string.IsNullOrEmpty((string)value);
            }

            return value == null;
        }

        public class Customer
        {
            public string Firstname { get; set; }
            public string Lastname { get; set; }
            public string ConsumptionCredit { get; set; }
        }

        public class ProductVariant
        {
            public string Name { get; set; }
            public string ProductName { get; set; }
            /// <summary>
            /// Price is kept as a preformatted string.
            /// </summary>
            public string Price { get; set; }

            public string FullName
            {
                get
                {
                    // With an empty ProductName, or one equal to Name, only Name is returned:
                    // ProductName Red with Name Red gives Red.
                    if (string.IsNullOrEmpty(ProductName) || ProductName == Name)
                    {
                        return Name;
                    }

                    // ProductName Shirt with Name Red gives Shirt - Red.
                    return string.Format("{0} - {1}", ProductName, Name);
                }   
            }
        }
    }
}
