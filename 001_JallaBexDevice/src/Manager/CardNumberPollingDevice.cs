/*
 * Runs a derived reader's Poll method in a loop on a long-running task, pausing Delay milliseconds
 * between rounds, and ties that loop to the device's open and close cycle. When autoStart is set,
 * Start launches the loop and attaches ShutdownPolling as its continuation, which does the base
 * close. While polling runs, Close only cancels the token and waits on a CloseWaitHandle that
 * ShutdownPolling signals, passing the reconnect flag through that handle. A non-null TokenSource
 * marks that polling is running.
 */
using JallaBex.Device.API;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Device.Manager
{
    public abstract class CardNumberPollingDevice : CardNumberDevice
    {
        private readonly bool autoStart;
        private CancellationTokenSource TokenSource;
        /// <summary>
        /// Exists only while Close waits; ShutdownPolling reads its reconnect flag and signals it.
        /// </summary>
        private CloseWaitHandle handleShutdown;

        #region Konstruktor

        public CardNumberPollingDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, IO.BaseClient client, long id, string name, int requestTimeout, int delay, bool autoStart, bool leadingZeros)
            : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
        {
            this.autoStart = autoStart;
            Delay = delay;
        }

        #endregion Konstruktor

        #region Eigenschaften

        public int Delay { get; protected set; }

        /// <summary>
        /// Sealed to false so received data is processed inline on the client's receive event
        /// rather than on a separate thread.
        /// </summary>
        protected sealed override bool UseAsyncProcessing => false;

        #region Überschriebene

        protected override void Start(bool reconnect)
        {
            base.Start(reconnect);

            if (autoStart)
            {
                StartPolling().ContinueWith((t) => ShutdownPolling(t));
            }
        }

        protected override void Close(bool reconnect)
        {
            if (TokenSource != null)
            {
                handleShutdown = new CloseWaitHandle(reconnect);
                try
                {
                    TokenSource.Cancel();

                    // Blocks until ShutdownPolling has closed the base device; the finally then
                    // drops the handle, so a later end of polling closes with reconnect false.
                    handleShutdown.WaitOne();
                }
                finally
                {
                    handleShutdown.Dispose();
                    handleShutdown = null;
                }
            }
            else
            {
                base.Close(reconnect);
            }
        }

        #endregion Überschriebene

        #endregion Eigenschaften

        #region Methoden

        protected abstract void Poll(CancellationToken cancellationToken);

        protected Task StartPolling()
        {
            TokenSource = new CancellationTokenSource();
            CancellationToken pollingToken = TokenSource.Token;

            // Passing the token to StartNew cancels the task without running it if cancellation
            // comes first; LongRunning gives the loop its own thread because it sleeps and blocks.
            return Task.Factory.StartNew(() =>
            {
                if (!IsOpen)
                {
                    // Thrown inside the task, so it faults the task and ShutdownPolling reports a
                    // lost connection.
                    throw new InvalidOperationException("Device is closed!");
                }

                do
                {
                    try
                    {
                        Poll(pollingToken);

                        Thread.Sleep(Delay);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled Poll ends the task normally, so ShutdownPolling closes
                        // without raising a lost connection.
                        return;
                    }
                    catch (Exception e)
                    {
                        // Logged, and followed by the Delay pause before a retry.
                        logger.Error("Error during polling!", e);
                        Thread.Sleep(Delay);
                    }
                } while (!pollingToken.IsCancellationRequested);
            }, pollingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs after the polling task ends for any reason. With no Close waiting, handleShutdown
        /// is null and the device closes with reconnect false. A faulted task also raises
        /// OnConnectionLost after the close.
        /// </summary>
        protected void ShutdownPolling(Task task)
        {
            try
            {
                if (task.Exception != null)
                {
                    logger.Error("Error during polling!", task.Exception);
                }

                base.Close(handleShutdown?.IsReconnect == true);
                TokenSource = null;

                if (task.Exception != null)
                {
                    OnConnectionLost();
                }
            }
            finally
            {
                // Signalled in finally so a waiting Close is released even if closing throws.
                handleShutdown?.Set();
            }
        }

        #endregion Methoden
    }
}
