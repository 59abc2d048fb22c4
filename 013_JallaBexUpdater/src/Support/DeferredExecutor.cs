/*
 * Collects actions, each tagged with a file name, and runs them once at the next 03:00 local time,
 * then raises Close. Callers share Lock with that run so that their queuing and the run do not
 * overlap.
 */
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JallaBex.Updater.Support
{
    public class DeferredExecutor
    {
        private static readonly TimeSpan DeferredExecutionTime = TimeSpan.Parse("03:00:00");

        private readonly DateTime executionTime;
        private readonly Task deferredTask;

        private readonly object lockObject = new object();
        private readonly Queue<Action> actions = new Queue<Action>();
        private readonly List<string> files = new List<string>();

        public DeferredExecutor()
        {
            var now = DateTime.Now;
            // Today at 03:00, moved to tomorrow if that time has passed: an instance created at
            // 14:00 waits 13 hours, and one created at 02:00 waits one hour.
            this.executionTime = new DateTime(now.Year, now.Month, now.Day, DeferredExecutionTime.Hours, DeferredExecutionTime.Minutes, DeferredExecutionTime.Seconds);
            if (this.executionTime < now)
            {
                this.executionTime = this.executionTime.AddDays(1);
            }

            // There is one delay per instance, so anything queued once the run has started is
            // never executed by this object.
            this.deferredTask = Task.Delay(this.executionTime - now);
            // Execute runs only if the delay completed normally. Close is raised after it, whatever
            // the outcome, because Close deletes the files the actions run.
            this.deferredTask.ContinueWith(t => this.Execute(), TaskContinuationOptions.OnlyOnRanToCompletion)
                .ContinueWith(t => this.Close?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler Close;

        public DateTime ExecutionTime => this.executionTime;

        /// <summary>
        /// Enqueue and Contains take no lock of their own, so callers lock on this object around
        /// them.
        /// </summary>
        public object Lock => this.lockObject;

        public bool Contains(string fileName)
        {
            return this.files.Contains(fileName);
        }

        public void Enqueue(string fileName, Action action)
        {
            this.files.Add(fileName);
            this.actions.Enqueue(action);
        }

        private void Execute()
        {
            lock (this.Lock)
            {
                try
                {
                    // If an action throws, the remaining actions are skipped, both lists are still
                    // cleared, and the exception faults the continuation; Close is raised
                    // regardless.
                    this.actions.ForEach(action => action());
                }
                finally
                {
                    this.actions.Clear();
                    this.files.Clear();
                }
            }
        }
    }
}
