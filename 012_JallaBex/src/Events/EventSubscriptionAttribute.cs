using System;

namespace JallaBex.Events
{
    /// <summary>
    /// Calls the marked method when the topic fires, through the IEventHandler type given as
    /// Handler (DefaultEventHandler when none is given).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class EventSubscriptionAttribute : Attribute
    {
        public EventSubscriptionAttribute(string topic)
        {
            Topic = topic;
        }

        public string Topic { get; private set; }

        public Type Handler { get; set; }
    }
}
