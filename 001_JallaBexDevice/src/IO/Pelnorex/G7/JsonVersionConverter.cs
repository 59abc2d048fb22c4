/*
 * Converts System.Version to and from a JSON string, for example "1.2.3".
 */
using System;
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.G7 {
  public class JsonVersionConverter : JsonConverter {
    public override bool CanConvert(Type objectType) { return typeof(Version).IsAssignableFrom(objectType);}
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
      // Any non-string token, null included, throws ArgumentException, and Version.Parse throws on
      // text it cannot parse.
      if (reader.TokenType != JsonToken.String) {
        throw new ArgumentException("Only string types supported!");
      }

      string str = serializer.Deserialize<string>(reader);
      return Version.Parse(str);
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
      Version version = value as Version;
      writer.WriteValue(version.ToString());
    }
  }
}
