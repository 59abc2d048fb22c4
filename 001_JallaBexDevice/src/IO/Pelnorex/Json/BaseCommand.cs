/*
 * Base for JSON commands, where each instance gets a fresh Guid id and a caption taken from the
 * JsonContract attribute on its concrete type.
 */
using JallaBex.Support;
using System;
using System.Reflection;

namespace JallaBex.Device.IO.Pelnorex.Json
{
    public abstract class BaseCommand : BaseParameterType
    {
        public Guid Id { get; set; }
        public string Caption { get; set; }


        public BaseCommand()
        {
            Id = Guid.NewGuid();
            Caption = GetJsonContract().Name;
        }

        /// <summary>
        /// Json.NET calls this ShouldSerialize method to decide whether Id is written; responses
        /// override it to false.
        /// </summary>
        public virtual bool ShouldSerializeId() => true;

        protected JsonContractAttribute GetJsonContract()
        {
            return GetType().GetCustomAttribute<JsonContractAttribute>(true);
        }

        protected override byte[] ToByteArray(object value)
        {
            return HexConverter.ToByteArray((string)value, "0x");
        }
    }
}
