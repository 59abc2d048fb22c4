/*
 * Describes an application entry read from JSON. The Date field fills ReleaseDate, and Version is
 * read and written as a string such as "1.2.3" through JsonVersionConverter.
 */
using Newtonsoft.Json;
using System;

namespace JallaBex.Device.IO.Pelnorex.G7
{
  public class Application {
    [JsonProperty(PropertyName = "Author")]
    public string Author { get; set; }

    [JsonProperty(PropertyName = "DisplayName")]
    public string DisplayName { get; set; }

    [JsonProperty(PropertyName = "Name")]
    public string Name { get; set; }

    [JsonProperty(PropertyName = "Level")]
    public int Level { get; set; }

    [JsonProperty(PropertyName = "Date")]
    public DateTime ReleaseDate { get; set; }

    [JsonProperty(PropertyName = "Version")]
    [JsonConverter(typeof(JsonVersionConverter))]
    public Version Version { get; set; }
  }
}
