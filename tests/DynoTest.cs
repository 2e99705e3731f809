using System.Collections.Generic;
using System.Linq;
using DataConnection;

namespace Tests
{
    /// <summary>
    /// Base of the tests that drive a DynoDataConnection as a host does, with the board played on
    /// a socat pty; the samples it raises are collected.
    /// </summary>
    public abstract class DynoTest : TestSettings
    {
        protected readonly Device board = new Device();
        protected OBDDataConnection obd = new OBDDataConnection();
        protected DynoDataConnection dyno;
        private readonly List<OnDataReceivedEventArgs> samples = new List<OnDataReceivedEventArgs>();

        /// <summary>
        /// Makes the connection with the board listed among the PnP devices, or not.
        /// </summary>
        protected void Connect(bool listed = true)
        {
            board.Plug(listed);
            dyno = new DynoDataConnection(ref obd);
            dyno.OnDynoDataReceived += (sender, e) => { lock (samples) samples.Add(e); };
        }

        protected List<OnDataReceivedEventArgs> Samples
        {
            get { lock (samples) return samples.ToList(); }
        }

        /// <summary>
        /// The board sends the text; waits until it has given that many samples in all.
        /// </summary>
        protected OnDataReceivedEventArgs Send(string text, int total)
        {
            board.Send(text);
            Device.Assert(() => Samples.Count >= total);
            return Samples[total - 1];
        }

        /// <summary>
        /// Parses the lines directly, as the serial handler does, and returns the processed samples.
        /// </summary>
        protected List<OneProcessedSample> Parse(params string[] lines)
        {
            int before = Samples.Count;
            foreach (string line in lines)
                dyno.serialPortParse(line);
            return Samples.Skip(before).Select(e => e.processedDynoSample).ToList();
        }

        public override void Dispose()
        {
            dyno?.CloseDynoDataConnection();
            base.Dispose();     // before the unplug, so that no OBD watcher finds a port set
            board.Dispose();
        }
    }
}
