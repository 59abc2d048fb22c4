/*
 * Controls a cash drawer that both answers requests and sends unsolicited state bytes over the
 * same connection. SendAndWait stores the pending Request in lastRequest, writes its command and
 * blocks on its handle. Process reads complete frames from the inherited buffer and uses
 * EndOfPacket to decide whether each frame is the reply to that request or a notification. Replies
 * are passed to the waiter without their end byte, while notifications and the reply to the open
 * command are mapped by ProcessState to drawer opened or closed events.
 */
using System;
using System.Text;

using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;

using log4net;

namespace JallaBex.Device.Manager
{
    public static class Gigatek
    {
        public class DT105 : CashDrawerDevice
        {
            #region Nested Types

            /// <summary>
            /// Pairs a command with the byte that ends its reply: the firmware dump reply ends with
            /// FRAME_END_CR, every other reply with FRAME_END.
            /// </summary>
            private sealed class Request
            {
                #region Constructors

                public Request(Command command)
                {
                    Command = command;

                    if (command is DumpFirmwareVersionCommand)
                    {
                        ResponseEnd = FRAME_END_CR;
                    }
                    else
                    {
                        ResponseEnd = FRAME_END;
                    }
                }

                #endregion

                #region Methods

                public byte[] WaitForResult()
                {
                    return Handle.WaitForResult();
                }

                public byte[] WaitForResult(int timeout)
                {
                    return Handle.WaitForResult(timeout);
                }

                #endregion

                #region	Properties

                public readonly Command Command;
                public readonly byte ResponseEnd;
                public readonly ResultWaitHandle<byte[]> Handle = new ResultWaitHandle<byte[]>();

                #endregion
            }

            /// <summary>
            /// Base for the byte sequences written to the drawer; rejects null or empty data, so
            /// every request writes at least one byte.
            /// </summary>
            private abstract class Command
            {
                #region Constructors

                protected Command (params byte[] data)
                {
                    if (data == null || data.Length == 0)
                    {
                        throw new ArgumentException("Data must not be null or empty", "data");
                    }

                    Data = data;
                }

                #endregion

                #region	Properties

                public readonly byte[] Data;

                #endregion
            }
            private sealed class OpenCommand : Command
            {
                #region Constructors

                public OpenCommand()
                    : base(new byte[] { 0x07 })
                {
                }

                #endregion
            }

            private sealed class DumpFirmwareVersionCommand : Command
            {
                #region Constructors

                public DumpFirmwareVersionCommand()
                    : base(new byte[] { 0x44, 0x47, 0x20, 0x32, FRAME_END_CR })
                {
                }

                #endregion
            }

            #endregion

            #region Constants

            /// <summary>
            /// Ends ordinary replies and notifications; FRAME_END_CR ends only the firmware dump
            /// reply.
            /// </summary>
            private const byte FRAME_END = 0x0F;
            private const byte FRAME_END_CR = 0x0D;

            /// <summary>
            /// Single-byte drawer states found in notifications and in the open reply; any other
            /// value is ignored.
            /// </summary>
            private const byte STATE_OPEN = 0x10;
            private const byte STATE_CLOSED = 0x14;

            #endregion

            #region Static Fields

            private static readonly Encoding encoding = Encoding.ASCII;

            #endregion

            #region Fields

            /// <summary>
            /// Request waiting for a reply; written by SendAndWait and read and cleared by
            /// EndOfPacket during processing, which is why it is volatile.
            /// </summary>
            private volatile Request lastRequest;
            #endregion

            #region Constructors

            public DT105(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout)
				: base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
			{
			}

			#endregion

			#region	Methods
			#region	Internal

            /// <summary>
            /// Runs the base handling first, then sends the open command and reports the state byte
            /// of its reply.
            /// </summary>
            public override void OpenCashDrawer(OpenCashDrawerCommand command)
            {
                base.OpenCashDrawer(command);

                // send request
                SendAndProcess(new Request(new OpenCommand()));
            }

            /// <summary>
            /// Splits the firmware reply on spaces and takes the fourth and sixth words; e.g. "a b
            /// c X d 1.0" becomes "Gigatek X (Firmware 1.0)". A reply with fewer than six words is
            /// used as it is.
            /// </summary>
            protected override void InitializeDeviceInformation()
            {
                byte[] reply = SendAndWait(new Request(new DumpFirmwareVersionCommand()));
                string fullname = encoding.GetString(reply);

                string[] parts = fullname.Split(' ');
                if (parts.Length >= 6)
                {
                    UpdateDeviceInformation($"Gigatek {parts[3]} (Firmware {parts[5]})");
                }
                else
                {
                    UpdateDeviceInformation(fullname);
                }
            }

            protected override void Process()
            {
                try
                {
                    // determine end of next complete response
                    int endOfPacket = -1;
                    // Loops while a complete frame is at the start of the buffer; bytes after the
                    // last end byte stay for the next call.
                    while ((endOfPacket = EndOfPacket(out var request)) != -1)
                    {
                        // skip packet end
                        int length = endOfPacket + 1;

                        // trace
                        var packet = buffer.GetRange(0, length).ToArray();
                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose($"<< {packet.ToHexString(string.Empty, " ")}");
                        }

                        // remove all bytes from buffer including end
                        buffer.RemoveRange(0, length);

                        //  response?
                        if (request != null)
                        {
                            // The reply handed to the waiter excludes its end byte; e.g. frame 10
                            // 0F gives 10.
                            var response = new byte[packet.Length - 1];
                            Array.Copy(packet, response, response.Length);

                            request.Handle.Set(response);
                        }
                        // notification?
                        else
                        {
                            // A notification's first byte is its state; e.g. frame 14 0F reports
                            // the drawer closed.
                            ProcessState(packet[0]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    HandleException("Error processing message!", ex);
                }
            }

            private void ProcessResponse(Request request, byte[] content)
            {
                if (request.Command is OpenCommand)
                {
                    ProcessState(content[0]);
                }
            }

            private void ProcessState(byte state)
            {
                if (state == STATE_OPEN)
                {
                    OnCashDrawerOpened();
                }
                else if (state == STATE_CLOSED)
                {
                    OnCashDrawerClosed();
                }
            }

            private void SendAndProcess(Request request)
            {
                var result = SendAndWait(request);

                ProcessResponse(request, result);
            }

            /// <summary>
            /// lastRequest is set before writing so a fast reply finds its request; on failure it
            /// is cleared so the next frame counts as a notification.
            /// </summary>
            private byte[] SendAndWait(Request request)
            {
                try
                {
                    // send data
                    var data = request.Command.Data;

                    // trace
                    if (logger.IsVerboseEnabled())
                    {
                        logger.Verbose($">> {data.ToHexString(string.Empty, " ")}");
                    }

                    // remember request
                    lastRequest = request;

                    // send request
                    client.Write(data);

                    // wait for result
                    return request.WaitForResult(client.ReadTimeout);
                }
                catch
                {
                    lastRequest = null;

                    throw;
                }
            }

            /// <summary>
            /// Returns the index of the end byte of the next frame and, if that frame is the reply,
            /// the pending request. A pending request claims the frame only when its end byte lies
            /// at or before the first FRAME_END; e.g. with the firmware dump pending, bytes 41 0D
            /// 14 0F give the reply 41 first, whereas with 14 0F 41 0D the notification 14 comes
            /// first.
            /// </summary>
            private int EndOfPacket(out Request request)
            {
                // looking for default end of packet (0x0F)
                var endOfPacket = buffer.IndexOf(FRAME_END);

                // last request uses special end of packet (0x0D)?
                var lr = lastRequest;
                if (lr != null)
                {
                    // looking for special end of packet (0x0D)
                    var eop = endOfPacket;
                    // For requests ending in FRAME_END, eop equals endOfPacket, so the first such
                    // frame after sending is taken as the reply.
                    if (lr.ResponseEnd != FRAME_END)
                    {
                        eop = buffer.IndexOf(lr.ResponseEnd);
                    }
                    // found?
                    if (eop != -1)
                    {
                        // at or before first default end of packet?
                        if (endOfPacket == -1 || eop <= endOfPacket)
                        {
                            // remember result
                            request = lr;
                            // Cleared here so following frames count as notifications until the
                            // next request.
                            lastRequest = null;
                            return eop;
                        }
                    }
                }

                // if we found a default end of packet (0x0F) it's probably a notification
                request = null;
                return endOfPacket;
            }

            #endregion
            #endregion
        }
    }
}
