/*
 * Lets device config, data carrier segment and manager command DTOs be read with the same GetValue
 * and TryGetValue calls. Each call forwards to the DTO's Configurations collection, or to
 * Parameters for commands. Each of the three types has four forms: a plain get, a default value, a
 * default supplier, and an out parameter with a bool result. What happens on a missing key or a
 * failed conversion is decided by the collection's own methods. A null DTO throws
 * NullReferenceException when its collection is read.
 */
using System;
using JallaBex.Device.API;

namespace JallaBex.Support
{
    public static class DeviceManagerExtensions
    {
        public static T GetValue<T>(this DeviceConfigDto config, string key)
        {
            return config.Configurations.GetValue<T>(key);
        }

        public static T TryGetValue<T>(this DeviceConfigDto config, string key, T defaultValue = default(T))
        {
            return config.Configurations.TryGetValue(key, defaultValue);
        }

        /// <summary>
        /// The supplier is passed through as it is, so whether and when it runs is left to the
        /// collection's TryGetValue.
        /// </summary>
        public static T TryGetValue<T>(this DeviceConfigDto config, string key, Func<T> defaultSupplier)
        {
            return config.Configurations.TryGetValue(key, defaultSupplier);
        }

        public static bool TryGetValue<T>(this DeviceConfigDto config, string key, out T result)
        {
            return config.Configurations.TryGetValue(key, out result);
        }

        public static T GetValue<T>(this DeviceDataCarrierSegmentDto config, string key)
        {
            return config.Configurations.GetValue<T>(key);
        }

        public static T TryGetValue<T>(this DeviceDataCarrierSegmentDto config, string key, T defaultValue = default(T))
        {
            return config.Configurations.TryGetValue(key, defaultValue);
        }

        public static T TryGetValue<T>(this DeviceDataCarrierSegmentDto config, string key, Func<T> defaultSupplier)
        {
            return config.Configurations.TryGetValue(key, defaultSupplier);
        }

        public static bool TryGetValue<T>(this DeviceDataCarrierSegmentDto config, string key, out T result)
        {
            return config.Configurations.TryGetValue(key, out result);
        }

        /// <summary>
        /// Commands keep their values in Parameters, not in Configurations like the other two DTOs.
        /// </summary>
        public static T GetValue<T>(this DeviceManagerCommandDto config, string key)
        {
            return config.Parameters.GetValue<T>(key);
        }

        public static T TryGetValue<T>(this DeviceManagerCommandDto config, string key, T defaultValue = default(T))
        {
            return config.Parameters.TryGetValue(key, defaultValue);
        }

        public static T TryGetValue<T>(this DeviceManagerCommandDto config, string key, Func<T> defaultSupplier)
        {
            return config.Parameters.TryGetValue(key, defaultSupplier);
        }

        public static bool TryGetValue<T>(this DeviceManagerCommandDto config, string key, out T result)
        {
            return config.Parameters.TryGetValue(key, out result);
        }
    }
}
