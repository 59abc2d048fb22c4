/*
 * Builds a message such as "The event must take a sender and EventArgs (Ns.Type.Changed)".
 */
using System;

namespace JallaBex.Events
{
    public class EventPublicationException : Exception
    {
        public EventPublicationException(string message, Type publisherType, string eventName)
            : base(String.Format("{0} ({1}.{2})", message, publisherType.FullName, eventName))
        {
        }
    }
}
