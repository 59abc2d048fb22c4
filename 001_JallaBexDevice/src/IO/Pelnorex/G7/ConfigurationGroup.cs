/*
 * Named configuration group with an enabled flag, a timestamp and a parameter dictionary
 * serialized under Parameters. The Group field maps to Name.
 */
using System;
using JallaBex.Support;
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.G7
{
    /// <summary>
    /// Marked obsolete, so each use brings a build warning.
    /// </summary>
    [System.Obsolete("Undocumented internal Pelnorex API")]
    public class ConfigurationGroup : BaseParameterType
    {
        [JsonProperty(PropertyName = "Group")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "IsEnabled")]
        public bool IsEnabled { get; set; }

        [JsonProperty(PropertyName = "Timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty(PropertyName = "Parameters")]
        public override System.Collections.Generic.Dictionary<string, object> Parameters => base.Parameters;
        
        /// <summary>
        /// No byte conversion exists for this type, so calls throw NotSupportedException.
        /// </summary>
        protected override byte[] ToByteArray(object value) {throw new NotSupportedException();}
    }

}
