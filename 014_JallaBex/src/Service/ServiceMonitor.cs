/*
 * Keeps one Windows service running by polling it on a background thread and starting it whenever
 * it is found Stopped. Start creates the thread, a cancellation source and two wait handles. Each
 * pass checks the status, may start the service and wait up to Timeout for Running, refreshes the
 * cached status, then sleeps for Delay. Stop cancels, wakes the sleeping thread and waits for it
 * to signal the end, falling back to Terminate. Cleanup then clears everything so that Start works
 * again.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using log4net;
using JallaBex.Events;

namespace JallaBex.Service
{
	public class ServiceMonitor : IDisposable
	{
		private readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ServiceMonitor));

		private readonly ServiceController controller;
		/// <summary>
		/// Last status seen; it is used only to log changes.
		/// </summary>
		private ServiceControllerStatus oldStatus;

		/// <summary>
		/// Set by a failed start and cleared by a successful one. As a result, only the first
		/// failure in a row is logged and raised as Error, and Recovery fires once on the next
		/// success.
		/// </summary>
		private bool serviceFailed;

		private TimeSpan delay = TimeSpan.FromMinutes(1);

		/// <summary>
		/// Also bounds each start attempt: if Running is not reached in time, WaitForStatus throws
		/// and the attempt counts as failed.
		/// </summary>
		private TimeSpan timeout = TimeSpan.FromSeconds(30);

		private CancellationTokenSource tokenSource;
		private EventWaitHandle handleFinished;
		private EventWaitHandle handleSleep;
		private Thread backgroundThread;

		public ServiceMonitor(string serviceName)
			: this(new ServiceController(serviceName))
		{
		}

		public ServiceMonitor(ServiceController controller)
		{
			this.controller = controller;
			oldStatus = controller.Status;
		}

		public TimeSpan Delay
		{
			get { return delay; }
			set { delay = value; }
		}

		public event ErrorEventHandler Error;

		public event EventHandler Recovery;

		public TimeSpan Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}

		public void Start()
		{
			// Does nothing while a thread exists. Cleanup resets the thread to null, so Start can
			// be called again after Stop or Terminate.
			if (backgroundThread == null)
			{
				handleSleep = new ManualResetEvent(false);
				handleFinished = new ManualResetEvent(false);
				tokenSource = new CancellationTokenSource();
				backgroundThread = new Thread(DoMonitoring);
				backgroundThread.Name = string.Format("Service Monitor ({0})", controller.ServiceName);
				backgroundThread.Start();
			}
		}

		public void Stop()
		{
			if (tokenSource != null && !tokenSource.IsCancellationRequested)
			{
				try
				{
					tokenSource.Cancel();
					// Set the sleeping thread free immediately
					handleSleep.Set();

					var timeout = TimeSpan.FromSeconds(10);
					// The monitor thread may be inside a start attempt lasting up to Timeout,
					// which is 30 seconds by default. This fixed ten-second wait can therefore
					// expire and lead to an abort.
					if (!handleFinished.WaitOne(timeout))
					{
						Terminate();
					}
				}
				finally
				{
					Cleanup();
				}
			}
		}

		public void Terminate()
		{
			if (backgroundThread != null)
			{
				try
				{
					backgroundThread.Abort();
				}
				catch (ThreadAbortException)
				{
					// This exception is expected!
				}
				finally
				{
					Cleanup();
				}
			}
		}

		public void Dispose()
		{
			Terminate();
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus)
		{
			controller.WaitForStatus(desiredStatus, this.Timeout);
		}

		private void Cleanup()
		{
			if (backgroundThread != null)
				backgroundThread = null;

			if (tokenSource != null)
			{
				tokenSource.Dispose();
				tokenSource = null;
			}

			if (handleSleep != null)
			{
				handleSleep.Dispose();
				handleSleep = null;
			}

			if (handleFinished != null)
			{
				handleFinished.Dispose();
				handleFinished = null;
			}
		}

		private void DoMonitoring()
		{
			if (logger.IsTraceEnabled())
				logger.Trace("Start monitoring...");

			var token = tokenSource.Token;
			while (!token.IsCancellationRequested)
			{
				try
				{
					// Status is the controller's cached value, which Refresh updates at the end of
					// each pass.
					if (controller.Status != oldStatus)
					{
						if (logger.IsTraceEnabled())
							logger.DebugFormat("Service '{0}' changed status from '{1}' to '{2}'", controller.ServiceName, oldStatus, controller.Status);

						oldStatus = controller.Status;
					}

					if (controller.Status == ServiceControllerStatus.Stopped)
					{
						try
						{
							if (!serviceFailed)
								logger.InfoFormat("Service '{0}' not started! Starting service...", controller.ServiceName);

							// Try to start the service and wait for the start to occur
							controller.Start();
							WaitForStatus(ServiceControllerStatus.Running);

							if (serviceFailed)
							{
								logger.InfoFormat("Service '{0}' has recovered!", controller.ServiceName);

								if (Recovery != null)
									Recovery(this, System.EventArgs.Empty);

								serviceFailed = false;
							}
						}
						catch (Exception exception)
						{
							if (!serviceFailed)
							{
								logger.Error(string.Format("Error starting service '{0}'", controller.ServiceName), exception);

								if (Error != null)
									Error(this, new ErrorEventArgs(exception));

								serviceFailed = true;
							}
						}
					}

					// Update the controller's cached status
					controller.Refresh();
				}
				catch (ThreadAbortException)
				{
					// This exception is expected!
					break;
				}
				catch (Exception exception)
				{
					// Errors outside the start attempt raise Error on every pass, regardless of
					// serviceFailed.
					logger.Error("Unknown error while monitoring!", exception);

					if (Error != null)
						Error(this, new ErrorEventArgs(exception));
				}

				// Wait until the next monitoring action
				if (!token.IsCancellationRequested)
					handleSleep.WaitOne(Delay);
			}

			if (logger.IsTraceEnabled())
				logger.Trace("Monitoring stopped!");

			// Signal the end of this monitoring
			handleFinished.Set();
		}
	}
}
