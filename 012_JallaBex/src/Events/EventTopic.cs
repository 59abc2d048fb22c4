/*
 * Links local publishers and subscribers of one named topic to a subscriber service, which is
 * created from this topic so it can call Notify. Entries whose Publisher or Subscriber reads null
 * are pruned before each add and each notification. The service subscription follows the
 * subscriber count: it subscribes on the first subscription and unsubscribes when the last one
 * leaves or on Dispose. Notify fires every subscription and rethrows the gathered failures as one
 * EventTopicException after all subscriptions have run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using log4net;
using JallaBex.Messaging;

namespace JallaBex.Events
{
    public class EventTopic : BaseTopic<EventSubscription, EventPublication>, ISubscription, IDisposable
    {
        /// <summary>
        /// Matches EventSubscription.Fire: each subscription receives the topic and the shared
        /// exception list.
        /// </summary>
        private delegate void SubscriptionHandlerDelegate(object sender, Dictionary<string, object> extras, EventTopic eventTopic, ICollection<Exception> exceptions);

        private readonly ISubscriber subscriberService;

        public EventTopic(string name, Func<ISubscription, ISubscriber> subscriberFactory) : base(name)
        {
            // The factory receives this topic while it is still being constructed, so the service
            // can call back into Notify.
            this.subscriberService = subscriberFactory.Invoke(this);
        }

        public void Dispose()
        {
            // Unsubscribes from the service no matter how many subscriptions remain.
            subscriberService.Unsubscribe(Name);

            subscriptions.Clear();

            // Publications are disposed here, while subscriptions are only dropped from the list.
            foreach (EventPublication publication in publications)
            {
                publication.Dispose();
            }

            publications.Clear();

            GC.SuppressFinalize(this);
        }

        public override void AddPublication(EventPublication publication)
        {
            // Pruning runs first, so the event-args check below compares only against live
            // subscriptions.
            RemoveUnused();

            object publisher = publication.Publisher;

            // A publisher instance, compared by reference, may publish a given event name only
            // once per topic.
            CheckDuplicatePublications(publisher, publication.EventName);

            publications.Add(publication);

            // Every existing subscription must accept the new publication's handler type, or
            // CheckEventArgs throws.
            foreach (EventSubscription subscription in subscriptions)
            {
                CheckEventArgs(subscription, publication);
            }

            // The format call is skipped unless IsVerboseEnabled reports true.
            if(logger.IsVerboseEnabled())
            {
                logger.VerboseFormat("Added publication '{0}.{1}' to topic '{2}'", publisher.GetType().FullName, publication.EventName, Name);
            }
        }

        public override void RemovePublication(EventPublication publication)
        {
            if (publication == null)
            {
                return;
            }

            object publisher = publication.Publisher;

            publications.Remove(publication);

            publication.Dispose();

            if(logger.IsVerboseEnabled())
            {
                if(publisher == null)
                {
                    logger.VerboseFormat("Removed unused publication from topic '{0}'", Name);
                }
                else
                {
                    logger.VerboseFormat("Removed publication '{0}.{1}' from topic '{2}'", publisher.GetType().FullName, publication.EventName, Name);
                }
            }
        }

        internal EventPublication FindPublication(object publisher, string eventName)
        {
            return publications.FirstOrDefault(p => p.Publisher == publisher && p.EventName == eventName);
        }

        private void CheckDuplicatePublications(object publisher, string eventName)
        {
            if (FindPublication(publisher, eventName) != null)
            {
                throw new EventPublicationException("Cannot add more than one instance of the same publisher to one topic", publisher.GetType(), eventName);
            }
        }

        public override void AddSubscription(EventSubscription subscription)
        {
            RemoveUnused();

            object subscriber = subscription.Subscriber;

            // The service subscription is opened only for the first live subscription. If pruning
            // just removed the last one, it was closed and is opened again here.
            if(subscriptions.Count == 0)
            {
                subscriberService.Subscribe(Name);
            }

            subscriptions.Add(subscription);

            // Each publication is checked against the new subscription, so type mismatches surface
            // when subscribing.
            foreach (EventPublication publication in publications)
            {
                CheckEventArgs(subscription, publication);
            }

            if(logger.IsVerboseEnabled())
            {
                logger.VerboseFormat("Added subscription '{0}.{1}' to topic '{2}'", subscriber.GetType().FullName, subscription.HandlerMethodName, Name);
            }
        }

        public override void RemoveSubscription(EventSubscription subscription)
        {
            if(subscription == null)
            {
                return;
            }

            object subscriber = subscription.Subscriber;

            subscriptions.Remove(subscription);

            // Closing the service subscription when the list empties mirrors the opening in
            // AddSubscription.
            if(subscriptions.Count == 0)
            {
                subscriberService.Unsubscribe(Name);
            }

            if(logger.IsVerboseEnabled())
            {
                if (subscriber == null)
                {
                    logger.VerboseFormat("Removed unused subscription from topic '{0}'", Name);
                }
                else
                {
                    logger.VerboseFormat("Removed subscription '{0}.{1}' from topic '{2}'", subscriber.GetType().FullName, subscription.HandlerMethodName, Name);
                }
            }
        }

        internal EventSubscription FindSubscription(object subscriber, string handlerMethodName)
        {
            return subscriptions.FirstOrDefault(s => s.Subscriber == subscriber && s.HandlerMethodName == handlerMethodName);
        }

        private List<SubscriptionHandlerDelegate> GetSubscriptionHandlers()
        {
            var result = new List<SubscriptionHandlerDelegate>();

            // Handlers are copied into a new list, so the invoking loop does not enumerate the
            // live subscription collection.
            foreach (var subscription in subscriptions)
            {
                var handler = new SubscriptionHandlerDelegate(subscription.Fire);
                if (handler != null)
                {
                    result.Add(handler);
                }
            }

            return result;
        }

        private void InvokeSubscriptionHandlers(object sender, Dictionary<string, object> extras, IEnumerable<SubscriptionHandlerDelegate> handlers)
        {
            // One exception list is shared by every handler call and is only inspected after all
            // of them have run.
            var exceptions = new List<Exception>();
            foreach (var handler in handlers)
            {
                handler.Invoke(sender, extras, this, exceptions); // handler assigned in GetSubscriptionHandlers
            }

            if (exceptions.Count > 0)
            {
                // A single failure becomes the inner exception. Two or more are exposed as a
                // read-only collection in Exceptions, with no inner exception.
                if (exceptions.Count == 1)
                {
                    throw new EventTopicException(this, exceptions[0]);
                }
                throw new EventTopicException(this, new ReadOnlyCollection<Exception>(exceptions));
            }
        }

        /// <summary>
        /// Callback from the subscriber service. The topic argument is not read, because this
        /// instance stands for one topic. The verbose log is written only when nothing was thrown.
        /// </summary>
        public void Notify(string topic, Dictionary<string, object> extras)
        {
            RemoveUnused();

            var handlers = GetSubscriptionHandlers();
            InvokeSubscriptionHandlers(this, extras, handlers);

            if (logger.IsVerboseEnabled())
            {
                logger.VerboseFormat("Fired event '{0}' with EventArgs '{1}'", Name, extras);
            }
        }

        private void CheckEventArgs(EventSubscription subscription, EventPublication publication)
        {
			// if parameter is assignable, you can pass more specific handlers :-)
            Type publicationEventArgs = publication.EventHandlerType;
            Type subscriptionEventArgs = subscription.EventHandlerType;

            // A plain EventHandler publication is treated as EventHandler<EventArgs>, so a
            // subscription typed EventHandler<EventArgs> accepts it.
            if (publicationEventArgs == typeof(EventHandler))
            {
                publicationEventArgs = typeof(EventHandler<EventArgs>);
            }

            // The subscription's handler type must be assignable from the publication's type, or
            // the pair is rejected with the message-only EventTopicException.
            if (!subscriptionEventArgs.IsAssignableFrom(publicationEventArgs))
            {
                throw new EventTopicException(String.Format("Publication ({0}) does not match with subscription ({1})", publication.ToString(), subscription.ToString()));
            }
        }

        private void RemoveUnused()
        {
            // Each list is copied first, because RemoveSubscription and RemovePublication modify
            // the collections being scanned.
            var subscriptionsClone = subscriptions.ToArray();
            foreach (var subscription in subscriptionsClone)
            {
                // Entries whose Subscriber reads null go through the normal removal path, so
                // removing the last one also unsubscribes from the service.
                if (subscription.Subscriber == null)
                {
                    RemoveSubscription(subscription);
                }
            }

            var publicationsClone = publications.ToArray();
            foreach (var publication in publicationsClone)
            {
                if (publication.Publisher == null)
                {
                    RemovePublication(publication);
                }
            }
        }
    }
}
