/*
 * Base for G7 commands. The constructor stamps a transaction id and takes the command name from
 * the JsonContract attribute on the concrete type, and Parameters is serialized under Data.
 */
using Newtonsoft.Json;
using JallaBex.Support;
using System;
using System.Reflection;

namespace JallaBex.Device.IO.Pelnorex.G7
{
    public abstract class BaseCommand : BaseParameterType
    {
        public BaseCommand() {
            // Keeps only the low 16 bits of the current tick count, so ids repeat every 65536
            // ticks.
            Id = (ushort)(DateTime.Now.Ticks);
            // GetCustomAttribute returns null when no JsonContract attribute exists, so every
            // subclass must carry one or construction throws.
            Command = GetJsonContract().Name; }

        [JsonProperty(PropertyName = "TID")]
        public ushort Id { get; set; }

        [JsonProperty(PropertyName = "Cmd")]
        public string Command { get; set; }

        [JsonProperty(PropertyName = "MT")]
        public MessageType MessageType { get; set; }

        [JsonProperty(PropertyName = "Data")]
        public override System.Collections.Generic.Dictionary<string, object> Parameters => base.Parameters;
     

        protected JsonContractAttribute GetJsonContract() {return GetType().GetCustomAttribute<JsonContractAttribute>(true); }
        protected override byte[] ToByteArray(object value) {throw new NotSupportedException(); }
    }
    
}
