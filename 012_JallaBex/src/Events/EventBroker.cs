using System;
using System.Linq;
using System.Reflection;
using JallaBex.Messaging;

namespace JallaBex.Events
{
    /// <summary>
    /// Joins the events and handler methods of registered objects to topics. Raising an event marked
    /// [EventPublication] publishes its topic through the publisher; the subscriber service hands
    /// the topic back to every EventTopic subscribed to it, which calls the methods marked
    /// [EventSubscription].
    /// </summary>
    public class EventBroker : AbstractBroker<EventTopic>, IDisposable
    {
        private readonly IPublisher publisher;
        private readonly Func<ISubscription, ISubscriber> subscriberFactory;

        public EventBroker(IPublisher publisher, Func<ISubscription, ISubscriber> subscriberFactory)
        {
            this.publisher = publisher;
            this.subscriberFactory = subscriberFactory;
        }

        public void Register(object item)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            lock (topics)
            {
                foreach (var eventInfo in item.GetType().GetEvents(flags))
                {
                    var attribute = eventInfo.GetCustomAttribute<EventPublicationAttribute>();
                    if (attribute != null)
                    {
                        GetTopic(attribute.Topic).AddPublication(new EventPublication(item, eventInfo, publisher, attribute.Topic));
                    }
                }

                foreach (var method in item.GetType().GetMethods(flags))
                {
                    var attribute = method.GetCustomAttribute<EventSubscriptionAttribute>();
                    if (attribute != null)
                    {
                        GetTopic(attribute.Topic).AddSubscription(new EventSubscription(item, method, attribute.Handler));
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (topics)
            {
                foreach (var topic in topics.Values.ToList())
                {
                    topic.Dispose();
                }

                topics.Clear();
            }
        }

        protected override EventTopic CreateTopic(string name)
        {
            return new EventTopic(name, subscriberFactory);
        }
    }
}
