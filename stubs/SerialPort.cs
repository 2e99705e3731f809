// Stand-in for System.IO.Ports.SerialPort, compiled in when not building on Windows: Mono's
// SerialPort never raises DataReceived and cannot open a pseudo-terminal (its Open sets RTS with
// an ioctl that a pty refuses). Only the members that DataConnection calls are here. Open opens
// PortName as a file path, as Mono does ("COM7" is ./COM7, here a socat pty link); a background
// thread reads and raises DataReceived after each read, and ReadExisting hands over what came in.
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    public class SerialPort
    {
        private FileStream reader;
        private FileStream writer;
        private readonly StringBuilder received = new StringBuilder();

        public event SerialDataReceivedEventHandler DataReceived;

        private string portName = "COM1";

        public string PortName
        {
            get { return portName; }
            set
            {
                if (IsOpen)
                    throw new InvalidOperationException("The port is already open.");
                portName = value;
            }
        }

        public int BaudRate { get; set; } = 9600;
        public int ReadTimeout { get; set; } = -1;
        public int WriteTimeout { get; set; } = -1;

        public bool IsOpen
        {
            get { return writer != null; }
        }

        /// <summary>
        /// Reading and writing use separate streams, so neither waits for the other.
        /// </summary>
        public void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("The port is already open.");
            FileStream input = new FileStream(PortName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            writer = new FileStream(PortName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            reader = input;
            new Thread(() => Read(input)) { IsBackground = true }.Start();
        }

        public void Close()
        {
            FileStream input = reader, output = writer;
            reader = null;
            writer = null;
            input?.Dispose();
            output?.Dispose();
        }

        public void Write(string text)
        {
            FileStream output = writer;
            if (output == null)
                throw new InvalidOperationException("The port is closed.");
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
            output.Flush();     // Mono keeps a write of under 8 bytes in its buffer
        }

        public string ReadExisting()
        {
            lock (received)
            {
                string text = received.ToString();
                received.Clear();
                return text;
            }
        }

        private void Read(FileStream input)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0 && input == reader)
                {
                    lock (received)
                        received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
                }
            }
            catch (Exception)
            {
                // the port was closed, or the device went away
            }
        }
    }
}
