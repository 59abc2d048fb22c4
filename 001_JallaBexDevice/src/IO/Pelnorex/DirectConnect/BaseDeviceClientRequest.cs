/*
 * Client request base that also carries a unique device identifier.
 */
using JallaBex.Device.IO.Pelnorex.Json;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect {
    public abstract class BaseDeviceClientRequest : BaseClientRequest { public string UniqueDeviceId { get; set; } }
}
