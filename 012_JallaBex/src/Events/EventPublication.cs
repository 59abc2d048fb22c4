/*
 * Hooks an event of a publisher object so that raising it publishes the topic through the
 * publisher service. The constructor checks the event's signature, binds the private OnEvent to it
 * and adds that delegate to the event. Every raise then sends the topic with empty extras, so the
 * event's sender and arguments never reach subscribers. Dispose removes the same delegate, but
 * only while the weakly held publisher is still alive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JallaBex.Messaging;

namespace JallaBex.Events
{
    /// <summary>
    /// An event of a publisher object hooked so that raising it publishes the topic. The publisher
    /// is held weakly.
    /// </summary>
    public class EventPublication : IDisposable
    {
        private readonly WeakReference publisher;
        private readonly EventInfo eventInfo;
        private readonly IPublisher publisherService;
        private readonly string topic;
        private readonly Delegate handler;

        public EventPublication(object publisher, EventInfo eventInfo, IPublisher publisherService, string topic)
        {
            this.publisher = new WeakReference(publisher);
            this.eventInfo = eventInfo;
            this.publisherService = publisherService;
            this.topic = topic;

            // The check reads the delegate type's Invoke method, so it applies to any custom
            // delegate and not only to EventHandler<T>.
            var parameters = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters();
            if (parameters.Length != 2 || !typeof(EventArgs).IsAssignableFrom(parameters[1].ParameterType))
            {
                throw new EventPublicationException("The event must take a sender and EventArgs", publisher.GetType(), eventInfo.Name);
            }

            // OnEvent takes (object, EventArgs), and CreateDelegate accepts it for an event whose
            // second parameter is any EventArgs subtype, because reference-type parameters may be
            // contravariant.
            handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, GetType().GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic));
            // This exact delegate instance is kept in the handler field so that Dispose can remove
            // it later.
            eventInfo.AddEventHandler(publisher, handler);
        }

        public object Publisher => publisher.Target;

        public string EventName => eventInfo.Name;

        public Type EventHandlerType => eventInfo.EventHandlerType;

        public void Dispose()
        {
            // A publisher that has been collected has no handler left to remove, so Dispose does
            // nothing then.
            var target = Publisher;
            if (target != null)
            {
                eventInfo.RemoveEventHandler(target, handler);
            }
        }

        public override string ToString()
        {
            return $"{eventInfo.DeclaringType.FullName}.{EventName}";
        }

        private void OnEvent(object sender, EventArgs e)
        {
            publisherService.Publish(topic, new Dictionary<string, object>());
        }
    }
}
