/*
 * Reads a RestSharp response body as JSON into type T. The content string is encoded as UTF-8 into
 * a memory stream and read by a serializer from DataContractJsonSerializerFactory configured with
 * DateFormat. Nothing is caught here, so null content or malformed JSON throws to the caller;
 * BaseRestClient.Deserialize catches these.
 */
using System.IO;
using System.Text;

using RestSharp;
using RestSharp.Deserializers;

using JallaBex.Support;

namespace JallaBex.Rest.Support
{
    public class DataContractJsonDeserializer : IDeserializer
    {
        public DataContractJsonDeserializer(string dateFormat)
        {
            DateFormat = dateFormat;
        }

        public T Deserialize<T>(IRestResponse response)
        {
            return Deserialize<T>(response.Content);
        }

        public T Deserialize<T>(string input)
        {
            var bytes = Encoding.UTF8.GetBytes(input);

            using (var stream = new MemoryStream(bytes))
            {
                var result = DataContractJsonSerializerFactory.CreateSerializer(typeof (T), DateFormat).ReadObject(stream);
                return (T) result;
            }
        }

        public string DateFormat { get; set; }
        public string Namespace { get; set; }
        public string RootElement { get; set; }
    }
}
