// Stand-in for WMI (System.Management), compiled in when not building on Windows: Mono's
// System.Management throws NotImplementedException, even from a finalizer, which ends the process.
// Only the members that DataConnection calls are here. The Win32_PnPEntity devices are the lines
// of pnp-devices.txt in the working directory, each "DeviceID<TAB>Caption", e.g.
// "USB\VID_04B4&PID_1234\0001<TAB>IxvaTor USB Serial (COM7)". Once started, the event watcher
// raises EventArrived when a line appears (query EventType = 2) or goes (EventType = 3).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Management
{
    internal enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    internal enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

    internal class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    internal class ManagementPath
    {
        private readonly string path;

        public ManagementPath(string path)
        {
            this.path = path;
        }

        public override string ToString()
        {
            return path;
        }
    }

    internal class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }

        /// <summary>
        /// Empty here, so nothing is connected, unlike WMI, whose Connect binds the scope to its
        /// namespace.
        /// </summary>
        public void Connect()
        {
        }
    }

    internal class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    internal class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery(string queryString) : base(queryString)
        {
        }
    }

    internal class ManagementObject
    {
        private readonly string caption;

        public ManagementObject(string deviceId, string caption)
        {
            Path = new ManagementPath(@"\\" + Environment.MachineName + @"\root\cimv2:Win32_PnPEntity.DeviceID=""" + deviceId + @"""");
            this.caption = caption;
        }

        public ManagementPath Path { get; }

        public object this[string propertyName]
        {
            get { return propertyName == "Caption" ? caption : null; }
        }
    }

    internal class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Scope and query are ignored: Get lists every two-field line of pnp-devices.txt, whatever
        /// the query asks, while WMI returns only the objects the query selects.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
        }

        public IEnumerable<ManagementObject> Get()
        {
            return PnPDevices.Read().Select(line => line.Split('\t')).Where(f => f.Length == 2).Select(f => new ManagementObject(f[0], f[1])).ToList();
        }

        public void Dispose()
        {
        }
    }

    internal static class PnPDevices
    {
        public const string FileName = "pnp-devices.txt";

        public static string[] Read()
        {
            return File.Exists(FileName) ? File.ReadAllLines(FileName).Where(l => l.Trim() != "").ToArray() : new string[0];
        }
    }

    internal class EventArrivedEventArgs : EventArgs
    {
    }

    internal delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    internal class ManagementEventWatcher
    {
        private class Watch
        {
            public volatile bool stopped;
        }

        private Watch current;

        public event EventArrivedEventHandler EventArrived;

        public WqlEventQuery Query { get; set; }

        /// <summary>
        /// Polls pnp-devices.txt on a background thread, a few times a second, until Stop.
        /// </summary>
        public void Start()
        {
            Stop();
            Watch watch = current = new Watch();
            // Only the text EventType=2 selects arrivals; any other query, or none, is watched for
            // removals, whereas WMI delivers the events the full query describes.
            bool arrival = Query != null && Query.QueryString.Replace(" ", "").Contains("EventType=2");
            HashSet<string> known = new HashSet<string>(PnPDevices.Read());
            new Thread(() => Poll(watch, arrival, known)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (current != null)
                current.stopped = true;
            current = null;
        }

        private void Poll(Watch watch, bool arrival, HashSet<string> known)
        {
            while (!watch.stopped)
            {
                Thread.Sleep(200);
                HashSet<string> now = new HashSet<string>(PnPDevices.Read());
                bool changed = arrival ? now.Except(known).Any() : known.Except(now).Any();
                known = now;
                if (changed && !watch.stopped)
                    EventArrived?.Invoke(this, new EventArrivedEventArgs());
            }
        }
    }
}
