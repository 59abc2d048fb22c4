/*
 * Message reading IsNotification as true, like BaseNotification, without deriving from it.
 */
namespace JallaBex.Device.IO.CDI {
  public abstract class BaseServerRequest : BaseMessage {
    public BaseServerRequest(string caption) : base(caption) { }

    public override bool IsNotification {
      get {
        return true;
      }
    }
  }
}
