using System;
using System.Threading.Tasks;

namespace JallaBex.Support
{
    public static class TaskUtils
    {
        /// <summary>
        /// Runs the action on the thread pool, so the caller (a receive callback) is not held up.
        /// </summary>
        public static Task ProcessAsync(Action action)
        {
            return Task.Run(action);
        }
    }
}
