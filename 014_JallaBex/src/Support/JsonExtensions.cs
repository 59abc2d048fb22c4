/*
 * Converts a present key with ToObject<T> and returns true, even for a JSON null; a missing key
 * gives default(T) and false. A token that cannot be converted throws.
 */
using Newtonsoft.Json.Linq;

namespace JallaBex.Support
{
    public static class JsonExtensions
    {
        public static bool TryGetValue<T>(this JObject jsonObject, string key, out T result)
        {
            if (jsonObject.TryGetValue(key, out JToken rawContent))
            {
                result = rawContent.ToObject<T>();
                return true;
            }

            result = default(T);
            return false;
        }
    }
}
