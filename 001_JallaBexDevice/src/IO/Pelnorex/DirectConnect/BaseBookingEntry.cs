/*
 * Describes one booking record read from JSON, mapping wire names to properties for subclasses to
 * extend. NewValue and PreviousValue hold the available money after and before the booking, and
 * EntryCode and ErrorCode are single bytes.
 */
using System;
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect {
  public abstract class BaseBookingEntry {
    [JsonProperty("BookingID")] public string Id { get; set; }
    [JsonProperty("TimeStamp")] public DateTime Created { get; set; }
    [JsonProperty("CardUID")] public string CardNumber { get; set; }
    [JsonProperty("EntryCode")] public byte EntryCode { get; set; }
    [JsonProperty("ErrorCode")] public byte ErrorCode { get; set; }
    [JsonProperty("NewValue")] public decimal NewAvailableMoney { get; set; }
    [JsonProperty("PreviousValue")] public decimal OldAvailableMoney { get; set; }
    [JsonProperty("SourceDeviceID")] public string UniqueDeviceId { get; set; }
  }
}
