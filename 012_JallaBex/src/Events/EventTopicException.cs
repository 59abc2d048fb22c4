/*
 * Reports topic failures in three forms: a message alone for mismatched publication and
 * subscription types, one inner exception from a failed handler, or a read-only collection when
 * several handlers failed.
 */
using System;
using System.Collections.ObjectModel;

namespace JallaBex.Events
{
    public class EventTopicException : Exception
    {
        private readonly EventTopic topic;
        private readonly ReadOnlyCollection<Exception> exceptions;

        public EventTopicException(string message) : base(message)
        {
        }

        public EventTopicException(EventTopic topic, Exception innerException) : base(String.Format("An exception occurred while firing the topic '{0}'", topic.Name), innerException)
        {
            this.topic = topic;
        }

        public EventTopicException(EventTopic topic, ReadOnlyCollection<Exception> exceptions) : base(String.Format("Exceptions occurred while firing the topic '{0}'.", topic.Name))
        {
            this.topic = topic;
            this.exceptions = exceptions;
        }

        /// <summary>
        /// Null unless the multi-exception constructor was used. A single failure is found in
        /// InnerException instead.
        /// </summary>
        public ReadOnlyCollection<Exception> Exceptions
        {
            get
            {
                return exceptions;
            }
        }

        /// <summary>
        /// Null for the message-only form.
        /// </summary>
        public EventTopic Topic
        {
            get
            {
                return topic;
            }
        }
    }
}
