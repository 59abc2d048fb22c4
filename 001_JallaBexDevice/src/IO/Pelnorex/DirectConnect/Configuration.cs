/*
 * Models a device configuration as a tree of items addressed by dotted paths, plus an exception
 * that carries the validation errors found for it. FindRecursive walks a path one segment at a
 * time down the SubItems lists, while the indexer looks up a direct child by exact name.
 */
using JallaBex.Device.IO.Pelnorex.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect {
    public class ConfigurationException : Exception {
        public ConfigurationException(string message, List<ValidationError> validationErrors) : base(message) { ValidationErrors = validationErrors; }
        public List<ValidationError> ValidationErrors { get; private set; }
        /// <summary>
        /// True if any carried error has both this path and this type.
        /// </summary>
        public bool HasError(string path, ValidationErrorType type) { return ValidationErrors.Any(error => error.Path == path && error.ValidationErrorType == type); }
    }

    public class ConfigurationItem {
        public string Name { get; set; }
        public bool IsGroup { get; set; }
        public bool? IsReadOnly { get; set; }
        public string DefaultValue { get; set; }
        public string ValueType { get; set; }
        public string Value { get; set; }
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public List<ConfigurationItem> SubItems { get; set; }
        /// <summary>
        /// Single throws when no child, or more than one child, has this name.
        /// </summary>
        public ConfigurationItem this[string key] { get { return SubItems.Single(c => c.Name == key); } }

        /// <summary>
        /// The first segment must equal this item's Name. For "A.B.C" on item A, the name is "A"
        /// and the remainder "B.C" goes to each child in turn; the first non-null match wins. A
        /// lone "A" returns this item.
        /// </summary>
        public ConfigurationItem FindRecursive(string path) {
            var index = path.IndexOf('.');
            if (index == -1) { index = path.Length; }

            var name = path.Substring(0, index);
            if (this.Name != name) { return null; }
            if (index == path.Length) { return this; }

            var remainder = path.Remove(0, index + 1);
            ConfigurationItem item = null;
            foreach (var subItem in this.SubItems) {
                item = subItem.FindRecursive(remainder);
                if (item != null) { break;}
            }
            return item;
        }
    }
}
