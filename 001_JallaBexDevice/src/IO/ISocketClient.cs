/*
 * Socket client contract that adds the local and remote IP endpoints to the base client.
 */
using System.Net;

namespace JallaBex.Device.IO
{
    public interface ISocketClient : IBaseClient
    {
        IPEndPoint LocalEndPoint { get; }
        IPEndPoint RemoteEndPoint { get; }
    }
}
