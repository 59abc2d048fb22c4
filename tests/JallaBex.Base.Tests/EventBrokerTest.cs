/*
 * Checks that EventBroker links an EventPublication event to the EventSubscription methods of the
 * same topic through a message broker, and that Dispose unlinks them.
 */
using System;
using System.Threading;
using JallaBex.Events;
using JallaBex.Messaging;
using Xunit;

namespace JallaBex.Tests
{
    public class EventBrokerTest
    {
        /// <summary>
        /// The message broker as the service joins it: publisher and subscriber service in one.
        /// </summary>
        private class Broker : SimpleBroker, ISubscriber
        {
            public ISubscription Subscription;

            public void Subscribe(string topicName) => GetTopic(topicName).AddSubscription(Subscription);

            public void Unsubscribe(string topicName) => GetTopic(topicName).RemoveSubscription(Subscription);
        }

        private class Publisher
        {
            [EventPublication("test.TOPIC")]
            public event EventHandler Changed;

            public void Raise() => Changed?.Invoke(this, EventArgs.Empty);
        }

        private class Subscriber
        {
            public int Calls;

            [EventSubscription("test.TOPIC")]
            public void OnChanged(object sender, EventArgs e) => Interlocked.Increment(ref Calls);

            /// <summary>
            /// Throws whenever it is called, so a test.TOPIC event delivered here would surface as
            /// an exception.
            /// </summary>
            [EventSubscription("test.OTHER")]
            public void OnOther(object sender, EventArgs e) => throw new InvalidOperationException();
        }

        [Fact]
        public void PublishedEventReachesSubscribedMethodOnlyForItsTopic()
        {
            var broker = new Broker();
            // The factory stores the subscription that EventBroker creates on the Broker and
            // returns the Broker as subscriber. Subscribe and Unsubscribe then add or remove that
            // subscription on the named topic.
            var eventBroker = new EventBroker(broker, subscription => { broker.Subscription = subscription; return broker; });
            var publisher = new Publisher();
            var subscriber = new Subscriber();
            eventBroker.Register(publisher);
            eventBroker.Register(subscriber);

            publisher.Raise();

            Assert.Equal(1, subscriber.Calls);

            eventBroker.Dispose();
            // After Dispose the event no longer reaches the subscriber, so Calls stays at 1.
            publisher.Raise();
            Assert.Equal(1, subscriber.Calls);
        }
    }
}
