/*
 * Relay setting whose JSON lives in the private fields, with the public properties ignored.
 */
using Newtonsoft.Json;
using System;

namespace JallaBex.Device.IO.Pelnorex.G7 {
    public class Relay {
        [JsonProperty(PropertyName = "Id")]
        private byte id;
        [JsonIgnore]
        public byte Id { get => id; set => id = value; }

        [JsonProperty(PropertyName = "OnTime_ms")]
        private long pulseTime;
        /// <summary>
        /// Converts whole milliseconds and the setter truncates: 1.5 s stores 1500, and 0.7 ms
        /// stores 0.
        /// </summary>
        [JsonIgnore]
        public TimeSpan UnlockingTime { get => TimeSpan.FromMilliseconds(pulseTime); set => pulseTime = (long)value.TotalMilliseconds; }
    } 
}
