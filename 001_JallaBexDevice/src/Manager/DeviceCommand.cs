/*
 * Generic base for commands aimed at one device of type T. It stores the device and a string-keyed
 * parameter dictionary, which callers read through typed accessors. The three protected
 * constructors all funnel into one private constructor. When they are not given, the dictionary
 * defaults to empty and LastModified to null.
 */
using System;
using System.Collections.Generic;
using JallaBex.Support;

namespace JallaBex.Device.Manager {

    public abstract class DeviceCommand<T> : Command where T : IDevice {

        protected readonly T device;

        private readonly Dictionary<String, Object> parameters;

        protected DeviceCommand(T device, long id, long optlock) : this(device, id, optlock, null, new Dictionary<String, Object>()) {}

        protected DeviceCommand(T device, long id, long optlock, DateTime lastModified) : this(device, id, optlock, lastModified, new Dictionary<String, Object>()) {}

        /// <summary>
        /// A null parameters argument is stored as is; only the other two overloads supply an empty
        /// dictionary.
        /// </summary>
        protected DeviceCommand(T device, long id, long optlock, Dictionary<String, Object> parameters) : this(device, id, optlock, null, parameters) {}

        private DeviceCommand(
            T device,
            long id,
            long optlock,
            DateTime? lastModified,
            Dictionary<String, Object> parameters
        ) : base(id, optlock, lastModified) {
            this.device = device;
            this.parameters = parameters;
        }

        /// <summary>
        /// Forwards the lookup to the GetValue extension on the dictionary.
        /// </summary>
        public TResult GetValue<TResult>(String key) {
            return parameters.GetValue<TResult>(key);
        }

        /// <summary>
        /// The TryGetValue pair differs only in how the default is given: this overload takes a
        /// fixed value, the next takes a Func supplying it. Both forward to the dictionary
        /// extension of the same name.
        /// </summary>
        public TResult TryGetValue<TResult>(String key, TResult defaultValue = default(TResult)) {
            return parameters.TryGetValue(key, defaultValue);
        }

        public TResult TryGetValue<TResult>(String key, Func<TResult> defaultSupplier) {
            return parameters.TryGetValue(key, defaultSupplier);
        }

    }

}
