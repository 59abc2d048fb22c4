/*
 * Server request base that also carries a unique device identifier string.
 */
using JallaBex.Device.IO.Pelnorex.Json;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect {
    public abstract class BaseDeviceServerRequest : BaseServerRequest { public string UniqueDeviceId { get; set; } }
}
