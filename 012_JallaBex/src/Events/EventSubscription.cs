/*
 * Wraps a subscriber's handler method, which the topic fires through an IEventHandler. The
 * constructor checks the method's signature and derives a matching EventHandler<T> type. It then
 * creates the handler from the given type and initializes it with the subscriber and the method.
 * Fire builds a new delegate to the live subscriber on each call, so the only lasting reference is
 * the weak one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JallaBex.Events
{
    /// <summary>
    /// A handler method of a subscriber object, called through its IEventHandler when the topic
    /// fires. The subscriber is held weakly.
    /// </summary>
    public class EventSubscription
    {
        private readonly WeakReference subscriber;
        private readonly MethodInfo method;
        private readonly IEventHandler handler;

        public EventSubscription(object subscriber, MethodInfo method, Type handlerType)
        {
            var parameterTypes = method.GetParameters().Select(p => p.ParameterType).ToArray();
            // The method needs exactly two parameters, and the second must derive from EventArgs.
            // A method with one parameter is rejected here, before the weak reference is set.
            if (parameterTypes.Length != 2 || !typeof(EventArgs).IsAssignableFrom(parameterTypes[1]))
            {
                throw new EventSubscriptionException("The handler method must take a sender and EventArgs", subscriber.GetType(), method.Name);
            }

            this.subscriber = new WeakReference(subscriber);
            this.method = method;

            // For example, a method (object, CancelEventArgs) gives EventHandler<CancelEventArgs>,
            // which Fire uses to bind the method.
            EventHandlerType = typeof(EventHandler<>).MakeGenericType(parameterTypes[1]);

            // With no handler type given, DefaultEventHandler is used. Activator requires the type
            // to have a public parameterless constructor.
            handler = (IEventHandler)Activator.CreateInstance(handlerType ?? typeof(DefaultEventHandler));
            handler.Initalize(subscriber, method.Name, parameterTypes);
        }

        public object Subscriber => subscriber.Target;

        public string HandlerMethodName => method.Name;

        public Type EventHandlerType { get; private set; }

        /// <summary>
        /// The extras carry no arguments, so the handler gets EventArgs.Empty.
        /// </summary>
        public void Fire(object sender, Dictionary<string, object> extras, EventTopic eventTopic, ICollection<Exception> exceptions)
        {
            var target = Subscriber;
            // A subscriber that has been collected is skipped without any error, and nothing is
            // added to exceptions.
            if (target != null)
            {
                handler.Handle(sender, EventArgs.Empty, Delegate.CreateDelegate(EventHandlerType, target, method), exceptions);
            }
        }

        public override string ToString()
        {
            return $"{method.DeclaringType.FullName}.{HandlerMethodName}";
        }
    }
}
