using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Support
{
	/// <summary>
	/// Runs an action again after a delay while it throws an exception that the builder's handlers
	/// accept. The callback sees each failure and may stop the retries (CanRetry) or refuse to wait
	/// for the next attempt (ShouldWait), which stops them too.
	/// </summary>
	public class RetryPolicy
	{
		private readonly IExceptionHandler handler;
		private readonly uint? retryCount;
		private readonly Func<uint, TimeSpan> delayProvider;
		private readonly Action<Exception, RetryContext> onRetry;
		private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

		private RetryPolicy(IExceptionHandler handler, uint? retryCount, Func<uint, TimeSpan> delayProvider, Action<Exception, RetryContext> onRetry)
		{
			this.handler = handler;
			this.retryCount = retryCount;
			this.delayProvider = delayProvider;
			this.onRetry = onRetry;
		}

		public void Retry(Action action)
		{
			for (uint attempt = 1; ; attempt++)
			{
				try
				{
					action();

					return;
				}
				catch (Exception exception)
				{
					if (!handler.CanHandle(exception) || !WaitForNextAttempt(exception, attempt))
						throw;
				}
			}
		}

		public Task RetryAsync(Action action)
		{
			return Task.Run(() => Retry(action));
		}

		public Task RetryAsync(Func<Task> action)
		{
			return Task.Run(() => Retry(() => action().GetAwaiter().GetResult()));
		}

		/// <summary>
		/// Ends the retries: a running wait returns at once and no further attempt is made.
		/// </summary>
		public void StopRetry()
		{
			tokenSource.Cancel();
		}

		private bool WaitForNextAttempt(Exception exception, uint attempt)
		{
			var retry = new RetryContext(attempt, delayProvider(attempt))
			{
				CanRetry = !tokenSource.IsCancellationRequested && (!retryCount.HasValue || attempt <= retryCount.Value)
			};

			onRetry?.Invoke(exception, retry);

			return retry.CanRetry && retry.ShouldWait && !tokenSource.Token.WaitHandle.WaitOne(retry.Delay);
		}

		public class RetryContext
		{
			internal RetryContext(uint attempt, TimeSpan delay)
			{
				Attempt = attempt;
				Delay = delay;
				ShouldWait = true;
			}

			public uint Attempt { get; private set; }

			public TimeSpan Delay { get; private set; }

			public bool CanRetry { get; set; }

			public bool ShouldWait { get; set; }
		}

		public class Builder : ExceptionHandler<Builder>
		{
			public RetryPolicy WaitAndRetry(int retryCount, Func<uint, TimeSpan> delayProvider, Action<Exception, RetryContext> onRetry = null)
			{
				return new RetryPolicy(this, (uint)retryCount, delayProvider, onRetry);
			}

			public RetryPolicy WaitAndRetryForever(Func<uint, TimeSpan> delayProvider, Action<Exception, RetryContext> onRetry = null)
			{
				return new RetryPolicy(this, null, delayProvider, onRetry);
			}

			/// <summary>
			/// Runs the action and, on an accepted exception, once more at once.
			/// </summary>
			public void Retry(Action action)
			{
				WaitAndRetry(1, attempt => TimeSpan.Zero).Retry(action);
			}
		}

		/// <summary>
		/// Runs actions under their policies in the background and stops them together.
		/// </summary>
		public class Manager
		{
			private readonly Dictionary<RetryPolicy, Task> running = new Dictionary<RetryPolicy, Task>();

			public Task ExecuteAndRetryAsync(RetryPolicy policy, Action action)
			{
				lock (running)
				{
					var task = policy.RetryAsync(action);
					running[policy] = task;
					task.ContinueWith(t => { lock (running) running.Remove(policy); });

					return task;
				}
			}

			public void StopAll()
			{
				lock (running)
				{
					foreach (var policy in running.Keys)
						policy.StopRetry();
				}
			}

			public void StopAndWaitAll()
			{
				Task[] tasks;
				lock (running)
				{
					StopAll();
					tasks = running.Values.ToArray();
				}

				try
				{
					Task.WaitAll(tasks);
				}
				catch (AggregateException)
				{
				}
			}
		}
	}
}
