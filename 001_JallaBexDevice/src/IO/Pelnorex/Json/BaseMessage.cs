/*
 * Adds settable notification and response flags that subclasses override.
 */
namespace JallaBex.Device.IO.Pelnorex.Json
{
    public abstract class BaseMessage : BaseCommand
    {
        public virtual bool IsNotification { get; set; }
        public virtual bool IsResponse { get; set; }
    }
}
