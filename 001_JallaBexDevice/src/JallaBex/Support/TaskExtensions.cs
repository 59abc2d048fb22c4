using System;
using System.Threading.Tasks;

namespace JallaBex.Support
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Blocks for the result and throws the task's own exception, not an AggregateException.
        /// </summary>
        public static T WaitForResult<T>(this Task<T> task)
        {
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Throws a TimeoutException when the task does not finish within the timeout.
        /// </summary>
        public static T WaitForResult<T>(this Task<T> task, int timeout)
        {
            if (Task.WaitAny(new Task[] { task }, timeout) < 0)
                throw new TimeoutException(string.Format("No result within {0} ms", timeout));

            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Passes a fault of the task to the handler instead of leaving it unobserved.
        /// </summary>
        public static Task HandleExceptions(this Task task, Action<Exception> handler)
        {
            return task.ContinueWith(t => handler(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
