/*
 * Base for client-sent requests, adding nothing to BaseCommand's generated id and caption.
 */
namespace JallaBex.Device.IO.CDI {
  public abstract class BaseClientRequest : BaseCommand {
    public BaseClientRequest(string caption) : base(caption) { }
  }
}
