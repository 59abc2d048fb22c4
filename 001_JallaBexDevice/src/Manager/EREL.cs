/*
 * Drives a relay board over a byte client, switching it between relay 1 and relay 2 according to a
 * count of open usages fetched from a REST endpoint about once a minute. Start reads the firmware
 * version and then launches a long-running polling task; the task's continuation, ShutdownPolling,
 * closes the base device and signals handleShutdown. Close cancels the polling token and, when it
 * was the one to cancel, blocks on that handle until the continuation has finished. Every serial
 * exchange goes through SendAndWait, which registers handleResult before writing, and Process
 * delivers the whole receive buffer to that handle as the reply.
 */
using log4net;
using log4net.Core;
using RestSharp;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Device.Manager
{
    public class EREL : ClientDevice, IBenefitUsageDevice
    {
        public EREL(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout)
            : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
        {
        }

        /// <summary>
        /// The status byte is a relay bitmask. With open usages it moves from relay 2 to relay 1,
        /// and with none it moves from relay 1 back to relay 2, sending the off command before the
        /// on command. Example: status 0b10 with 3 open usages sends "O2" then "D1". If the relay
        /// to leave is not on, nothing is sent. Every path that does not throw returns true; REST
        /// and timeout errors propagate to the polling loop.
        /// </summary>
        public bool UpdateBenefitUsages()
        {
            // The REST call runs before the status read, so if it throws, no serial command is
            // sent this round.
            int pendingUsages = GetOpenUsages();
            byte status = ReadStatus();
            if (pendingUsages > 0)
            {
                if (IsRelayOn(status, Relay.Relay2))
                {
                    SendAndWait(CreateRelayOff(Relay.Relay2));
                    SendAndWait(CreateRelayOn(Relay.Relay1));
                }
            }
            else
            {
                if (IsRelayOn(status, Relay.Relay1))
                {
                    SendAndWait(CreateRelayOff(Relay.Relay1));
                    SendAndWait(CreateRelayOn(Relay.Relay2));
                }
            }
            return true;
        }

        /// <summary>
        /// A failed version query is only logged as a warning; polling starts either way.
        /// </summary>
        protected override void Start(bool reconnect)
        {
            try
            {
                byte[] response = SendAndWait(COMMAND_GET_VERSION);
                // Up to 8 reply bytes, cut at the first zero byte, are read as ASCII text. For
                // example, "1.23" followed by zero bytes gives "1.23". An empty result leaves the
                // device information unchanged.
                string information = encoding.GetString(response.Take(8).TakeWhile(c => c != 0).ToArray());
                if (!string.IsNullOrEmpty(information))
                {
                    UpdateDeviceInformation(string.Format("EREL112 (Firmware {0})", information));
                }
            }
            catch (Exception e)
            {
                HandleException(Level.Warn, "Error updating device information!", e);
            }
            // The continuation runs when the loop ends, whether through cancellation or a fault
            // escaping the task, and closes the base device.
            StartPolling().ContinueWith(t =>
            {
                ShutdownPolling(t);
            });
        }

        protected override void Close(bool reconnect)
        {
            // The handle is set before polling is cancelled, because ShutdownPolling reads it for
            // the reconnect flag and signals it.
            handleShutdown = new CloseWaitHandle(reconnect);
            try
            {
                // Close waits only when this call cancelled a live token. If polling never started
                // or was already cancelled, it returns at once.
                if (StopPolling())
                {
                    handleShutdown.WaitOne();
                }
            }
            finally
            {
                // Disposed and cleared in finally, so ShutdownPolling sees null outside a Close.
                handleShutdown.Dispose();
                handleShutdown = null;
            }
        }

        /// <summary>
        /// No framing is applied: every buffered byte counts as one reply. The bytes are removed
        /// even when no sender is waiting, in which case they are dropped.
        /// </summary>
        protected override void Process()
        {
            byte[] bytes = buffer.ToArray();
            if (logger.IsVerboseEnabled())
            {
                logger.Verbose("<< " + bytes.ToHexString());
            }
            buffer.RemoveRange(0, bytes.Length);
            if (handleResult != null)
            {
                // Cleared before it is set: the woken sender may register its next handle at once.
                var handle = handleResult;
                handleResult = null;
                handle.Set(bytes);
            }
        }

        /// <summary>
        /// Encodes the command as ASCII and publishes the handle before writing, so a reply that
        /// arrives quickly finds it. It then waits up to client.ReadTimeout. The single
        /// handleResult field allows one outstanding command at a time. On any failure the handle
        /// is cleared so a late reply is not delivered to it.
        /// </summary>
        private byte[] SendAndWait(string command)
        {
            byte[] bytes = encoding.GetBytes(command);
            if (logger.IsVerboseEnabled())
            {
                logger.Verbose(">> " + bytes.ToHexString());
            }
            ResultWaitHandle<byte[]> handle = new ResultWaitHandle<byte[]>();
            try
            {
                handleResult = handle;
                client.Write(bytes);
                return handle.WaitForResult(client.ReadTimeout);
            }
            catch
            {
                handleResult = null;
                throw;
            }
        }

        /// <summary>
        /// Issues a GET on API_PATH with this device's Id as deviceId and returns the Value of the
        /// wrapped integer.
        /// </summary>
        private int GetOpenUsages()
        {
            RestRequest request = CreateRequest(API_PATH, Method.GET);
            request.AddQueryParameter("deviceId", Id.ToString());
            return Execute<WrappedResult<int>>(request).Value;
        }

        private Task StartPolling()
        {
            // A fresh token source is created on each start. Its WaitHandle doubles as the sleep,
            // so cancellation cuts the one-minute pause short.
            pollingTokenSource = new CancellationTokenSource();
            var pollingToken = pollingTokenSource.Token;
            var handleSleep = pollingToken.WaitHandle;
            return Task.Factory.StartNew(() =>
            {
                while (!pollingToken.IsCancellationRequested)
                {
                    try
                    {
                        UpdateBenefitUsages();
                    }
                    catch (WebException e)
                    {
                        if (logger.IsTraceEnabled())
                        {
                            logger.Trace("Network error while polling!", e);
                        }
                    }
                    catch (TimeoutException e)
                    {
                        logger.Warn("Timeout while polling!", e);
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Unknown error while polling!", e);
                    }
                    // Skips the sleep once cancelled so the loop exits immediately.
                    if (!pollingToken.IsCancellationRequested)
                    {
                        handleSleep.WaitOne(TimeSpan.FromMinutes(1));
                    }
                }
            }, pollingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// The reconnect flag is false when no Close is pending. The handle is signalled in
        /// finally, so Close stops waiting even if base.Close throws.
        /// </summary>
        protected void ShutdownPolling(Task task)
        {
            try
            {
                base.Close(handleShutdown != null ? handleShutdown.IsReconnect : false);
                pollingTokenSource = null;
            }
            finally
            {
                if (handleShutdown != null)
                {
                    handleShutdown.Set();
                }
            }
        }

        /// <summary>
        /// Returns true only when this call performed the cancellation. The return value decides
        /// whether Close waits.
        /// </summary>
        private bool StopPolling()
        {
            if (pollingTokenSource != null && !pollingTokenSource.IsCancellationRequested)
            {
                pollingTokenSource.Cancel();
                return true;
            }
            return false;
        }

        #region - Commands -

        /// <summary>
        /// The relay's numeric value is appended as decimal text, so Relay2 gives "D2" and Relay4
        /// gives "D8". CreateRelayOff builds "O" commands the same way.
        /// </summary>
        private string CreateRelayOn(Relay relay)
        {
            return COMMAND_RELAY_ON + ((byte)relay);
        }

        private string CreateRelayOff(Relay relay)
        {
            return COMMAND_RELAY_OFF + ((byte)relay);
        }

        /// <summary>
        /// True when the relay's bit is set. For example, status 0b0110 reports Relay2 and Relay3
        /// on and Relay1 off.
        /// </summary>
        private bool IsRelayOn(byte status, Relay relay)
        {
            return (status & ((byte)relay)) == (byte)relay;
        }

        /// <summary>
        /// Only the first reply byte is used. An empty reply throws an IndexOutOfRangeException.
        /// </summary>
        private byte ReadStatus()
        {
            byte[] response = SendAndWait(COMMAND_GET_STATUS);
            return response[0];
        }

        /// <summary>
        /// Each value is a single bit matching the status mask, and the same number is the suffix
        /// of relay commands.
        /// </summary>
        private enum Relay : byte
        {
            Relay1 = 0b1,
            Relay2 = 0b10,
            Relay3 = 0b100,
            Relay4 = 0b1000
        }

        #endregion

        private static readonly Encoding encoding = Encoding.ASCII;

        /// <summary>
        /// Shared between the sending thread and Process: SendAndWait sets it, and Process takes
        /// and clears it.
        /// </summary>
        private ResultWaitHandle<byte[]> handleResult = null;
        private CloseWaitHandle handleShutdown = null;
        private CancellationTokenSource pollingTokenSource;

        private const string API_PATH = "/rest-api/device/erel/count";

        private const string COMMAND_GET_STATUS = "R";
        private const string COMMAND_GET_VERSION = "V";
        private const string COMMAND_REBOOT = "**";
        private const string COMMAND_RELAY_ON = "D";
        private const string COMMAND_RELAY_OFF = "O";
        private const string COMMAND_ALL_OFF = "M";
    }
}
