/*
 * Message type whose IsNotification getter always returns true, whatever is assigned.
 */
namespace JallaBex.Device.IO.CDI {
  public abstract class BaseNotification : BaseMessage {
    public BaseNotification(string caption) : base(caption) { }

    public override bool IsNotification {
      get {
        return true;
      }
    }
  }
}
