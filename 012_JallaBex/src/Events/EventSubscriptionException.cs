/*
 * Builds a message such as "The handler method must take a sender and EventArgs
 * (Ns.Type.OnSaved)".
 */
using System;

namespace JallaBex.Events
{
    public class EventSubscriptionException : Exception
    {
        public EventSubscriptionException(string message, Type subscriberType, string handlerMethodName)
            : base(String.Format("{0} ({1}.{2})", message, subscriberType.FullName, handlerMethodName))
        {
        }
    }
}
