/*
 * Request sent by the server that reports IsNotification as true.
 */
namespace JallaBex.Device.IO.Pelnorex.Json
{
    public abstract class BaseServerRequest : BaseMessage
    {
        public override bool IsNotification => true;
    }
}
