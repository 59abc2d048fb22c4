/*
 * JSON data object for a group of lockers, with in-use, battery and all-invalid flags plus
 * per-locker LockerInfo entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JallaBex.Device.IO.CDI {
  public class LockerSegmentInfo {
    [JsonProperty(PropertyName = "IsLockerInUse")]
    public bool IsLockerInUse { get; set; }

    [JsonProperty(PropertyName = "IsBatteryLevelOk")]
    public bool IsBatteryLevelOk { get; set; }

    [JsonProperty(PropertyName = "AllLockersInvalid")]
    public bool AllLockersInvalid { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null until it is assigned or deserialized.
    /// </summary>
    [JsonProperty(PropertyName = "LockerInfos")]
    public List<LockerInfo> LockerInfos { get; set; }
  }
}
