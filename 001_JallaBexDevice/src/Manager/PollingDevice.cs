/*
 * Runs Poll repeatedly on a background task until cancelled, pausing Delay milliseconds after
 * every call, whether it succeeded or failed. Polling does not start with the device; a subclass
 * calls StartPolling, optionally with a timeout after which StopPolling runs by itself.
 * StopPolling cancels the loop and returns a handle that ShutdownPolling sets, so a caller can
 * wait for the loop to finish.
 */
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Device.Manager
{
	public abstract class PollingDevice : ClientDevice
	{
		private CancellationTokenSource pollingTokenSource;
		private CancellationTokenSource timeoutTokenSource;

		private ManualResetEvent handleShutdown;

		public PollingDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, int delay) :
			base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
		{
			Delay = delay;
		}

		public virtual int Delay { get; }
		protected sealed override bool UseAsyncProcessing => false;
		protected override void Start(bool reconnect) { }

		protected abstract void Poll(CancellationToken cancellationToken);

		/// <summary>
		/// False both before the first start and after a stop.
		/// </summary>
		protected bool IsPolling => pollingTokenSource != null && !pollingTokenSource.IsCancellationRequested;

		protected Task StartPolling()
		{
			return StartPolling(Timeout.InfiniteTimeSpan);
		}

		protected Task StartPolling(TimeSpan timeout)
		{
			pollingTokenSource = new CancellationTokenSource();
			CancellationToken pollingToken = pollingTokenSource.Token;
			// LongRunning hints at a dedicated thread, since the loop blocks in Poll and
			// Thread.Sleep.
			Task task = Task.Factory.StartNew(() =>
			{
				if (!IsOpen)
				{
					throw new InvalidOperationException("Device is closed!");
				}

				// Errors other than cancellation are logged so a single failed poll does not
				// end the loop; any error is followed by the Delay pause before a retry.
				while (!pollingToken.IsCancellationRequested)
				{
					try
					{
						Poll(pollingToken);
						// The sleep is not cancellable, so a stop can take up to one Poll plus one
						// Delay to take effect.
						System.Threading.Thread.Sleep(Delay);
					}
					catch (OperationCanceledException)
					{
						return;
					}
					catch (Exception e)
					{
						logger.Error("Error during polling!", e);
						System.Threading.Thread.Sleep(Delay);
					}
				}
			}, pollingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

			if (timeout != Timeout.InfiniteTimeSpan)
			{
				timeoutTokenSource = new CancellationTokenSource();
				CancellationToken cancelToken = timeoutTokenSource.Token;

				// The continuation shares cancelToken, so StopTimeout cancels both the delay and
				// the automatic StopPolling.
				Task.Delay(timeout, cancelToken)
				.ContinueWith((t) =>
				{
					return StopPolling();
				}, cancelToken);
			}

			return task;
		}

		protected WaitHandle StopPolling()
		{
			// Returns null when no loop is running, so callers must check before waiting.
			if (IsPolling)
			{
				// Created before cancelling, so the handle exists by the time ShutdownPolling
				// runs.
				handleShutdown = new ManualResetEvent(false);
				pollingTokenSource.Cancel();

				return handleShutdown;
			}

			return null;
		}

		protected void StopTimeout()
		{
			if (timeoutTokenSource != null && !timeoutTokenSource.IsCancellationRequested)
			{
				timeoutTokenSource.Cancel();
			}
		}

		/// <summary>
		/// Must run once the polling task ends; it releases anyone waiting on the StopPolling
		/// handle.
		/// </summary>
		protected virtual void ShutdownPolling(Task task)
		{
			if (task.Exception != null)
			{
				logger.Error("Error during polling!", task.Exception);
			}

			if (handleShutdown != null)
			{
				handleShutdown.Set();
				handleShutdown = null;
			}
		}
	}
}
