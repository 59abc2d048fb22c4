using System;

namespace JallaBex.Events
{
    /// <summary>
    /// Publishes the marked event under the topic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Event)]
    public class EventPublicationAttribute : Attribute
    {
        public EventPublicationAttribute(string topic)
        {
            Topic = topic;
        }

        public string Topic { get; private set; }
    }
}
