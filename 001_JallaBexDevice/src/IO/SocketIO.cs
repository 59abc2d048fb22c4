using Newtonsoft.Json.Linq;
using JallaBex.Device.IO.Engine.IO;
using JallaBex.Device.Manager.Resource;
using JallaBex.Support;

namespace JallaBex.Device.IO
{
    public static partial class SocketIO
    {

    }
}
