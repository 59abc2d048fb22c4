/*
 * Base for requests; its constructor sets MessageType to Request.
 */
namespace JallaBex.Device.IO.Pelnorex.G7
{
    public abstract class BaseRequest : BaseCommand
    {
        public BaseRequest()
        {
            MessageType = MessageType.Request;
        }
    }
}
