/*
 * JSON data object for one locker: its index and number, lock state, a validity deadline and
 * battery level, each mapped to a property of the same name.
 */
using System;
using Newtonsoft.Json;

namespace JallaBex.Device.IO.CDI {
  public class LockerInfo {
    [JsonProperty(PropertyName = "LockerIndex")]
    public int LockerIndex { get; set; }

    [JsonProperty(PropertyName = "ValidUntil")]
    public DateTime ValidUntil { get; set; }

    [JsonProperty(PropertyName = "IsLocked")]
    public bool IsLocked { get; set; }

    [JsonProperty(PropertyName = "LockerNumber")]
    public int LockerNumber { get; set; }

    [JsonProperty(PropertyName = "BatteryLevel")]
    public decimal BatteryLevel { get; set; }
  }
}
