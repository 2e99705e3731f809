using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Plays a device (the board or the adapter) on a socat pseudo-terminal linked as ./PORT: what
    /// Send writes, the library reads from the port, and what the library writes lands in Received.
    /// </summary>
    public sealed class Device : IDisposable
    {
        private static int nextPort = 70;
        private readonly Process socat;
        private readonly StringBuilder received = new StringBuilder();
        public readonly string Port = "COM" + Interlocked.Increment(ref nextPort);

        /// <summary>
        /// When set, each command ended by a CR gets its reply, a CR pair and the prompt, as an
        /// ELM327 adapter answers.
        /// </summary>
        public Func<string, string> Answer;

        public Device()
        {
            File.Delete(Port);
            socat = Process.Start(new ProcessStartInfo("socat", "pty,rawer,link=" + Port + " STDIO")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            new Thread(() =>
            {
                byte[] buffer = new byte[1024];
                string command = "";
                int count;
                while ((count = socat.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    string text = Encoding.ASCII.GetString(buffer, 0, count);
                    lock (received)
                        received.Append(text);
                    for (command += text; Answer != null && command.Contains('\r'); command = command.Substring(command.IndexOf('\r') + 1))
                        Send(Answer(command.Substring(0, command.IndexOf('\r')).Trim()) + "\r\r>");
                }
            }) { IsBackground = true }.Start();
            Assert(() => File.Exists(Port));
        }

        public string Received
        {
            get { lock (received) return received.ToString(); }
        }

        public void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            socat.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            socat.StandardInput.BaseStream.Flush();
        }

        /// <summary>
        /// Lists the board in the WMI stand-in's pnp-devices.txt (plug in), or takes it out.
        /// </summary>
        public void Plug(bool listed)
        {
            List(@"USB\VID_04B4&PID_1234\" + Port + "\tIxvaTor USB Serial (" + Port + ")", listed);
        }

        /// <summary>
        /// Adds the device line at the end of pnp-devices.txt, or takes it out, in one replace.
        /// </summary>
        public static void List(string line, bool listed)
        {
            string[] lines = File.Exists("pnp-devices.txt") ? File.ReadAllLines("pnp-devices.txt") : new string[0];
            lines = lines.Where(l => l != line).Concat(listed ? new[] { line } : new string[0]).ToArray();
            File.WriteAllLines("pnp-devices.tmp", lines);
            if (File.Exists("pnp-devices.txt"))
                File.Replace("pnp-devices.tmp", "pnp-devices.txt", null);
            else
                File.Move("pnp-devices.tmp", "pnp-devices.txt");
        }

        public void Dispose()
        {
            Plug(false);
            socat.StandardInput.Close();    // socat ends and removes its link
            if (!socat.WaitForExit(3000))
                socat.Kill();
        }

        /// <summary>
        /// Waits up to 5 s for the condition to hold, and fails the test if it never does.
        /// </summary>
        public static void Assert(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Xunit.Assert.True(watch.ElapsedMilliseconds < 5000, "condition not met within 5 s");
                Thread.Sleep(20);
            }
        }
    }
}
