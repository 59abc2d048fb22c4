/*
 * Empty base marking client requests in the JSON protocol.
 */
namespace JallaBex.Device.IO.Pelnorex.Json
{
    public abstract class BaseClientRequest : BaseCommand
    {
    }
}
