// Part of the stand-in for the FlexUnit library: Ports.SerialPort, a Port on a real serial port
// with a background reader.

using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Philips.FlexUnit.Ports
{
    /// <summary>
    /// A port on a serial line (8N1, no handshake) that reads framed command lines.
    /// </summary>
    public class SerialPort : Port
    {
        private const int ReadTimeoutMs = 100;

        private Thread reader;
        private volatile bool stopped;

        public SerialPort(string name, string portName, int baudRate)
            : base(name)
        {
            RealSerialPort = new System.IO.Ports.SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = ReadTimeoutMs
            };
        }

        /// <summary>
        /// The underlying serial port; the owner closes it directly.
        /// </summary>
        public System.IO.Ports.SerialPort RealSerialPort { get; }

        /// <summary>
        /// Opens the port and starts the reader; throws IOException when it cannot open.
        /// </summary>
        public void Open()
        {
            try
            {
                RealSerialPort.Open();
            }
            catch (Exception e) when (!(e is IOException))
            {
                throw new IOException("Cannot open " + RealSerialPort.PortName + ": " + e.Message, e);
            }
            reader = new Thread(ReadLines)
            {
                IsBackground = true,
                Name = "FlexUnit reader " + Name
            };
            reader.Start();
        }

        /// <summary>
        /// Waits for the reader to end: a read still pending when the owner closes the port
        /// would take its bytes from whatever file next gets the same descriptor.
        /// </summary>
        internal override void StopReading()
        {
            stopped = true;
            if (reader != null && reader != Thread.CurrentThread)
            {
                reader.Join();
            }
        }

        internal override void Write(string text)
        {
            try
            {
                RealSerialPort.Write(text);
            }
            catch (Exception e) when (!(e is IOException))
            {
                throw new IOException("Cannot write to " + RealSerialPort.PortName + ": " + e.Message, e);
            }
        }

        /// <summary>
        /// Reads until the port is closed, and passes on each framed line.
        /// </summary>
        private void ReadLines()
        {
            var buffer = new byte[256];
            var line = new StringBuilder();
            while (true)
            {
                int count;
                try
                {
                    if (stopped || !RealSerialPort.IsOpen)
                    {
                        return;
                    }
                    count = RealSerialPort.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException
                    || e is InvalidOperationException)
                {
                    // The port was closed under the reader.
                    return;
                }
                if (count == 0)
                {
                    // End of stream: the far end hung up.
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    char c = (char)buffer[i];
                    if (c != '\r' && c != '\n')
                    {
                        line.Append(c);
                        continue;
                    }
                    Command command = Command.Parse(line.ToString());
                    line.Clear();
                    if (command != null)
                    {
                        Receive(command);
                    }
                }
            }
        }
    }
}
