/*
 * Command that also carries a device IP string and port number.
 */
namespace JallaBex.Device.IO.CDI {
  public abstract class BaseMessage : BaseCommand {
    public BaseMessage(string caption) : base(caption) { }
    public string DeviceIp {
      get; set;
    }
    public int DevicePort {
      get; set;
    }
  }
}
