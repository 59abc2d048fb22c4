/*
 * Event handler strategy that runs subscriber delegates on the synchronization context captured at
 * initialization and waits for each call through Send. Derived classes override only the dispatch
 * step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace JallaBex.Events
{
    public class SynchronizationContextEventHandler : IEventHandler
    {
        protected SynchronizationContext SyncContext { get; set; }

        public SynchronizationContextEventHandler()
        {
        }

        public void Initalize(Object subscriber, String handlerMethodName, Type[] parameterTypes)
        {
            // Initalize must run on a thread with a current context before any Handle call.
            // Without a context, the subscription is refused.
            if (SynchronizationContext.Current == null)
            {
                throw new EventSubscriptionException("Subscriptions on UI thread can only be done with subscribers registered in UI thread", subscriber.GetType(), handlerMethodName);
            }
            SyncContext = SynchronizationContext.Current;
        }

        public void Handle(Object sender, EventArgs e, Delegate handlerMethod, ICollection<Exception> exceptions)
        {
            // The delegate travels as the callback state and is cast back inside, and the
            // handler's unwrapped exception is added on the context's thread.
            Handle((state) =>
            {
                try
                {
                    ((Delegate)state).DynamicInvoke(sender, e);
                }
                catch (TargetInvocationException ex)
                {
                    exceptions.Add(ex.InnerException);
                }
            }, handlerMethod);
        }

        protected virtual void Handle(SendOrPostCallback callback, object state)
        {
            SyncContext.Send(callback, state);
        }
    }
}
