/*
 * Root of every command: the constructor assigns a new random Guid and a qualified type name,
 * serialized as ID and CommandTypeName.
 */
using System;
using Newtonsoft.Json;

namespace JallaBex.Device.IO.CDI {
  public abstract class BaseCommand {
    public BaseCommand(string caption) {
      this.Id = Guid.NewGuid();
      // For example, caption "Foo" becomes "CDI_Shared.DataObjects.Foo".
      this.Caption = "CDI_Shared.DataObjects." + caption;
    }

    [JsonProperty(PropertyName = "ID")]
    public Guid Id { get; set; }

    [JsonProperty(PropertyName = "CommandTypeName")]
    public string Caption { get; set; }

    public virtual bool IsNotification { get; set; }
    public virtual bool IsResponse { get; set; }
  }
}
