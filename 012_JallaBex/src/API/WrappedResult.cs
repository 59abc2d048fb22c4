/*
 * Generic envelope whose single payload travels under the JSON key value.
 */
using System.Runtime.Serialization;

namespace JallaBex.API
{
    [DataContract]
    public class WrappedResult<T>
    {
        [DataMember(Name = "value")]
        public T Value { get; set; }
    }
}
