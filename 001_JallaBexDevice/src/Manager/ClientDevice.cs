/*
 * Connects a device to a BaseClient byte stream and feeds received bytes to the subclass's
 * Process. This happens inline on the receive event, or on a dedicated background thread when
 * UseAsyncProcessing is true. The buffer list is both the data store and the monitor object: the
 * receive handler appends and pulses, the processing thread waits on it, and WaitForData lets
 * Process wait for more bytes mid-frame. An optional idle timer, restarted on each receipt, calls
 * OnIdleTimerElapsed, and client connection and attach events are forwarded to the device base.
 */
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;

namespace JallaBex.Device.Manager
{
    public abstract class ClientDevice : Device
    {
        protected readonly List<byte> buffer;
        protected readonly BaseClient client;

        private readonly Timer idleTimer;
        private Thread asyncProcessingThread;
        private CancellationTokenSource asyncProcessingTokenSource;
        /// <summary>
        /// Set by WaitForData when new bytes arrived during Process, so the loop processes again
        /// instead of waiting for another pulse.
        /// </summary>
        private volatile bool bufferChanged;

        #region Konstruktor

        public ClientDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout)
            : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
        {
            this.buffer = new List<byte>();

            this.client = client;

            // IdleTimeout is a virtual property read during base construction. An override
            // therefore runs before the derived constructor body and must not depend on that
            // constructor's fields.
            if (IdleTimeout != Timeout.InfiniteTimeSpan)
            {
                idleTimer = new Timer(IdleTimeout.TotalMilliseconds);
                idleTimer.Elapsed += IdleTimer_Elapsed;
            }
            else
            {
                idleTimer = null;
            }

            client.ConnectionLost += Client_ConnectionLost;
            client.DeviceAttached += Client_DeviceAttached;
            client.DeviceRemoved += Client_DeviceRemoved;
        }

        #endregion Konstruktor

        #region Eigenschaften

        protected virtual TimeSpan IdleTimeout => Timeout.InfiniteTimeSpan;

        protected virtual bool UseAsyncProcessing => false;

        #region Überschriebene

        protected sealed override void Open(bool reconnect)
        {
            // The processing thread and the DataReceived subscription are set up only when this
            // call opens the connection.
            if (!client.IsConnected)
            {
                client.Connect();

                if (UseAsyncProcessing)
                {
                    StartAsyncProcessing();
                }

                client.DataReceived += Client_DataReceived;
            }

            try
            {
                Start(reconnect);
                base.Open(reconnect);

                if (idleTimer != null)
                {
                    idleTimer.Start();
                }
            }
            catch
            {
                // Any failure in Start or base.Open undoes the connection and the processing
                // thread before the exception is rethrown.
                Disconnect();

                throw;
            }
        }

        protected override void Close(bool reconnect)
        {
            base.Close(reconnect);

            Disconnect();
        }

        #endregion Überschriebene

        #endregion Eigenschaften

        #region Methoden

        private void Disconnect()
        {
            if (idleTimer != null)
            {
                idleTimer.Stop();
            }

            client.DataReceived -= Client_DataReceived;
            client.Disconnect();

            if (UseAsyncProcessing)
            {
                StopAsyncProcessing();
            }

            // Buffer leeren
            lock (buffer)
            {
                buffer.Clear();
            }
        }

        protected void ResetIdleTimer()
        {
            if (idleTimer != null)
            {
                // Assigning Interval restarts the count of an enabled System.Timers.Timer, so the
                // idle timeout is measured from the last data.
                idleTimer.Interval = IdleTimeout.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Monitor.Wait needs the buffer lock, which the processing thread holds while it calls
        /// Process. Wait releases the lock and returns true if Client_DataReceived pulsed within
        /// timeout milliseconds. Example: Process holding half a frame calls WaitForData(200), new
        /// bytes arrive, true comes back, and the loop then runs Process again without waiting.
        /// </summary>
        protected bool WaitForData(int timeout)
        {
            if (!UseAsyncProcessing)
            {
                throw new InvalidOperationException("UseAsyncProcessing is not enabled for this device!");
            }

            if (asyncProcessingThread == null)
            {
                throw new InvalidOperationException("Asynchronous processing thread has not been started!");
            }

            bool result = Monitor.Wait(buffer, timeout);

            if (result)
            {
                bufferChanged = true;
            }

            return result;
        }

        private void StartAsyncProcessing()
        {
            if (asyncProcessingThread == null)
            {
                var type = GetType();
                // Strips the namespace and its dot from the full type name, so a type MyReader
                // with Id 3 gives a thread named MyReader[3].
                var caption = type.FullName.Substring(type.Namespace.Length + 1);

                asyncProcessingTokenSource = new CancellationTokenSource();
                CancellationToken cancellationToken = asyncProcessingTokenSource.Token;
                asyncProcessingThread = new Thread(() => DoAsyncProcessing(cancellationToken));
                asyncProcessingThread.Name = $"{caption}[{Id}]";
                asyncProcessingThread.IsBackground = true;
                asyncProcessingThread.Start();
            }
        }

        private void StopAsyncProcessing()
        {
            if (asyncProcessingThread != null)
            {
                try
                {
                    // The join timeout follows the client's read timeout, and 1000 milliseconds is
                    // used when that timeout is negative, as an infinite one is.
                    int timeout = client.ReadTimeout;
                    if (timeout < 0)
                    {
                        timeout = 1000;
                    }

                    if (!asyncProcessingTokenSource.IsCancellationRequested)
                    {
                        asyncProcessingTokenSource.Cancel();
                    }

                    if (!asyncProcessingThread.Join(timeout))
                    {
                        asyncProcessingThread.Abort();
                    }
                }
                finally
                {
                    asyncProcessingTokenSource.Dispose();
                    asyncProcessingTokenSource = null;
                    asyncProcessingThread = null;
                }
            }
        }

        private void DoAsyncProcessing(CancellationToken cancellationToken)
        {
            using (cancellationToken.RegisterMonitor(buffer))
            {
                lock (buffer)
                {
                    // The lock is held for the whole loop and released only inside Monitor.Wait,
                    // so Process runs while holding the buffer lock.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Auf Daten warten
                        if (buffer.Count == 0)
                        {
                            Monitor.Wait(buffer);

                            continue;
                        }

                        try
                        {
                            // Liste der empfangenen Daten verarbeiten
                            bufferChanged = false;
                            Process();
                        }
                        catch (ThreadAbortException)
                        {
                            return;
                        }
                        catch (Exception e)
                        {
                            // Other errors are handled, and the loop goes on with the next batch.
                            HandleException("Error processing data!", e);
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // If Process left bytes in the buffer and no new data came through
                        // WaitForData, the loop sleeps until the next pulse rather than spinning.
                        if (!bufferChanged)
                        {
                            // Auf Daten warten
                            Monitor.Wait(buffer);
                        }
                    }
                }
            }
        }

        protected abstract void Start(bool reconnect);

        protected abstract void Process();

        #endregion Methoden

        #region Ereignisse

        private void Client_ConnectionLost(object sender, EventArgs e)
        {
            OnConnectionLost();
        }

        private void Client_DeviceAttached(object sender, EventArgs e)
        {
            OnArrival();
        }

        private void Client_DeviceRemoved(object sender, EventArgs e)
        {
            OnRemoval();
        }

        private void Client_DataReceived(object sender, DataReceivedEventArgs e)
        {
            ResetIdleTimer();

            if (!UseAsyncProcessing)
            {
                // Inline path: the buffer is filled and processed on the client's receive thread
                // without a lock.
                buffer.AddRange(e.Data);
                Process();
            }
            else
            {
                lock (buffer)
                {
                    buffer.AddRange(e.Data);

                    // Wakes the processing thread or a pending WaitForData.
                    Monitor.Pulse(buffer);
                }
            }
        }

        /// <summary>
        /// Raised on a timer thread, and again every IdleTimeout while no data arrives, since
        /// AutoReset keeps its default.
        /// </summary>
        private void IdleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            logger.Debug("Idle timeout elapsed!");

            OnIdleTimerElapsed();
        }

        protected virtual void OnIdleTimerElapsed()
        {
        }

        #endregion Ereignisse
    }
}
