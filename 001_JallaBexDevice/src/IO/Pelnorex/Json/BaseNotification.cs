/*
 * Notification base whose IsNotification always reads true.
 */
namespace JallaBex.Device.IO.Pelnorex.Json
{
    public abstract class BaseNotification : BaseMessage
    {
        public override bool IsNotification => true;
    }
}
