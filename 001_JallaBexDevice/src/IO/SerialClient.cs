using System;
using System.IO.Ports;
using System.Threading;

namespace JallaBex.Device.IO
{
    /// <summary>
    /// Serial port link. A background thread reads whatever arrives and raises DataReceived with
    /// it; a read error on an open port drops the link and raises ConnectionLost.
    /// </summary>
    public class SerialClient : BaseClient, ISerialClient
    {
        protected readonly SerialPort port = new SerialPort();

        private Thread readThread;

        public SerialClient()
        {
            // Defaults in milliseconds: 5000 open, 1000 read and write.
            OpenTimeout = 5000;
            ReadTimeout = 1000;
            WriteTimeout = 1000;
        }

        public SerialClient(string portName)
            : this()
        {
            PortName = portName;
        }

        public override bool IsConnected
        {
            get { return port.IsOpen; }
        }

        public override int OpenTimeout { get; set; }

        public override int ReadTimeout
        {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return port.WriteTimeout; }
            set { port.WriteTimeout = value; }
        }

        public int BaudRate
        {
            get { return port.BaudRate; }
            set { port.BaudRate = value; }
        }

        public int DataBits
        {
            get { return port.DataBits; }
            set { port.DataBits = value; }
        }

        public Handshake Handshake
        {
            get { return port.Handshake; }
            set { port.Handshake = value; }
        }

        public Parity Parity
        {
            get { return port.Parity; }
            set { port.Parity = value; }
        }

        public StopBits StopBits
        {
            get { return port.StopBits; }
            set { port.StopBits = value; }
        }

        public string PortName
        {
            get { return port.PortName; }
            set { port.PortName = value; }
        }

        public bool DtrEnable
        {
            get { return port.DtrEnable; }
            set { port.DtrEnable = value; }
        }

        public bool RtsEnable
        {
            get { return port.RtsEnable; }
            set { port.RtsEnable = value; }
        }

        public override void Connect()
        {
            if (IsConnected)
                throw new InvalidOperationException("Already connected");

            port.Open();

            readThread = new Thread(Read) { IsBackground = true, Name = "Serial " + PortName };
            readThread.Start();
        }

        public override void Disconnect()
        {
            port.Close();

            // The read thread ends within its read timeout; a port opened again before that would
            // otherwise have two threads reading it, each taking part of the data.
            if (readThread != null && readThread != Thread.CurrentThread)
                readThread.Join(Math.Max(ReadTimeout, 0) + 1000);
        }

        protected override void Write(byte[] buffer, int offset, int count)
        {
            port.Write(buffer, offset, count);
        }

        private void Read()
        {
            var buffer = new byte[1024];

            while (port.IsOpen)
            {
                try
                {
                    // Mono's Environment.Exit waits forever for a thread blocked in the native serial
                    // read, so the thread waits for data here and reads only what has arrived.
                    if (port.BytesToRead == 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    var count = port.BaseStream.Read(buffer, 0, buffer.Length);
                    if (count > 0)
                    {
                        var data = new byte[count];
                        Array.Copy(buffer, data, count);
                        Process(data);
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception e)
                {
                    if (port.IsOpen)
                    {
                        logger.Error("Error reading from serial port!", e);
                        Disconnect();
                        OnConnectionLost();
                    }
                }
            }
        }

        /// <summary>
        /// A handler's exception is logged and does not end the link.
        /// </summary>
        private void Process(byte[] data)
        {
            try
            {
                OnDataReceived(data);
            }
            catch (Exception e)
            {
                logger.Error("Error processing received data!", e);
            }
        }
    }
}
