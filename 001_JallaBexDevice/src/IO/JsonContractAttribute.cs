using System;

namespace JallaBex.Device.IO
{
    /// <summary>
    /// Names a message type on the wire (its caption or command). Inherited, so a subclass without
    /// its own attribute carries its base's name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class JsonContractAttribute : Attribute
    {
        public JsonContractAttribute()
        {
        }

        public JsonContractAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
