/*
 * Writes an object as a JSON string for RestSharp request bodies. It uses the factory's serializer
 * for the object's runtime type and DateFormat, then decodes the stream bytes as UTF-8.
 * ContentType is fixed to application/json at construction, and a null object throws at GetType.
 */
using System.IO;
using System.Text;

using RestSharp.Serializers;

using JallaBex.Support;

namespace JallaBex.Rest.Support
{
    public class DataContractJsonSerializer : ISerializer
    {
        public DataContractJsonSerializer(string dateFormat)
        {
            ContentType = "application/json";
            DateFormat = dateFormat;
        }

        public string Serialize(object obj)
        {
            using (var stream = new MemoryStream())
            {
                DataContractJsonSerializerFactory.CreateSerializer(obj.GetType(), DateFormat).WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public string DateFormat { get; set; }
        public string RootElement { get; set; }
        public string Namespace { get; set; }
        public string ContentType { get; set; }
    }
}
