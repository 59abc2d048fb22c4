/*
 * Adds read-only flags derived from MessageType: Event counts as a notification, Response as a
 * response.
 */
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.G7
{
    public abstract class BaseMessage : BaseCommand
    {
        [JsonIgnore]
        public bool IsNotification => MessageType == MessageType.Event;

        [JsonIgnore]
        public bool IsResponse => MessageType == MessageType.Response;
    }
    
    
}
