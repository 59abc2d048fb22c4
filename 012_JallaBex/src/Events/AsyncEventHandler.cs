/*
 * Event handler strategy that invokes the subscriber's delegate in a thread-pool task, so Handle
 * returns before the handler has run. Initalize does nothing here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace JallaBex.Events
{
    public class AsyncEventHandler : IEventHandler
    {
        public AsyncEventHandler()
        {
        }

        public void Initalize(Object subscriber, String handlerMethodName, Type[] parameterTypes)
        {
        }

        public void Handle(Object sender, EventArgs e, Delegate handlerMethod, ICollection<Exception> exceptions)
        {
            Task.Run(() =>
            {
                try
                {
                    handlerMethod.DynamicInvoke(sender, e);
                }
                catch (TargetInvocationException ex)
                {
                    // DynamicInvoke wraps the handler's own exception in
                    // TargetInvocationException. The unwrapped exception is added later from the
                    // pool thread, after Handle has returned.
                    exceptions.Add(ex.InnerException);
                }
            });
        }
    }
}
