/*
 * Event handler strategy that calls the subscriber's delegate on the firing thread. It catches the
 * TargetInvocationException that DynamicInvoke throws and adds the unwrapped exception to the
 * shared list, so the next handler still runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace JallaBex.Events
{
    public class DefaultEventHandler : IEventHandler
    {
        public DefaultEventHandler()
        {
        }

        public void Initalize(Object subscriber, String handlerMethodName, Type[] parameterTypes)
        {
        }

        public void Handle(Object sender, EventArgs e, Delegate handlerMethod, ICollection<Exception> exceptions)
        {
            try
            {
                handlerMethod.DynamicInvoke(sender, e);
            }
            catch (TargetInvocationException ex)
            {
                exceptions.Add(ex.InnerException);
            }
        }
    }
}
