/*
 * Drives an ELM327 OBD-II adapter over a serial port: it resets and configures the adapter, then
 * polls PIDs and parses their hex replies into numbers. The constructor may start a background
 * connect from saved settings. startOBD runs Connect, then re-arms a WMI device-change watcher to
 * look for removal after success or arrival after failure, and each such event reconnects again.
 * Connect, isConnected, ReadResponse and Close share the Port, adapterName and
 * connectionEstablised fields that describe the link. Once connected, StartOBDLoop runs a task
 * that keeps querying RPM and raising onOBDDataReceived until stopOBDLoop is set.
 */
using System;
using System.IO.Ports;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Settings.Properties;

namespace DataConnection
{
    public delegate void OBDDataReceivedEventHandler(object sender, OnOBDDataReceivedEventArgs e);

    public class OBDDataConnection
    {
        public event OBDDataReceivedEventHandler onOBDDataReceived;
        public string adapterName = "Not connected";
        public uint engineRPM;
        public bool stopOBDLoop = false;

        /// <summary>
        /// Mode 01 PID request strings. Query builds the expected reply prefix from characters 1 to
        /// 3, so "010C" expects "410C".
        /// </summary>
        public static string RPMString = "010C";
        public static string speedString = "010D";
        public static string engineTemperatureString = "0105";
        public static string throttlePositionString = "0111";
        public static string engineLoadString = "0104";
        public static string FuelPressureString = "010A";

        private Task obdTask;
        private Task task;
        private SerialPort Port;


        public bool connectionEstablised = false;

        string usbPortName = "";
        /// <summary>
        /// The watcher is created with no query; startOBD assigns one and starts it.
        /// </summary>
        ManagementEventWatcher serialPortWatcher = new ManagementEventWatcher();
        WqlEventQuery serialPortQuery;
        public OBDDataConnection()
        {
            Port = new SerialPort();

            serialPortWatcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);

            // Auto-connect runs on a background task only when OBD is enabled and a port name is
            // saved; its progress reports are discarded.
            if (Settings.Properties.Settings.Default.obdEnabled == true && Settings.Properties.Settings.Default.obdPort != "")
            {
                task = new Task(startOBDNoStatus);
                task.Start();
            }

            serialPortQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
        }

        void startOBDNoStatus()
        {
            startOBD((int value) => { });

        }

        public bool startOBD(System.Action<int> setProgress)
        {
            bool returnResult;
            if (Connect(Settings.Properties.Settings.Default.obdPort, setProgress))
            {
                returnResult = true; // sucess on connection, check for disconnection
                serialPortQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
            }
            else // fail on connection, check for connection
            {

                returnResult = false;
                // WMI EventType 2 is a device arrival and 3 a removal, so after a failure the
                // watcher waits for a device to be plugged in and then retries.
                serialPortQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
                Close();
            }

            // The watcher is stopped, given the new query and restarted, so the next event it
            // reports matches the new connection state.
            serialPortWatcher.Stop();
            serialPortWatcher.Query = serialPortQuery;
            serialPortWatcher.Start();
            return returnResult;

        }

        /// <summary>
        /// Any device event matching the current query reruns the whole connect sequence, which
        /// re-arms the watcher for the opposite event.
        /// </summary>
        void watcher_EventArrived(object sender, EventArgs e)
        {
            startOBDNoStatus();
        }

        public void StartOBDLoop()
        {
            
            // A new loop task starts only if none exists or the last one ran to completion, so a
            // running loop is not doubled.
            if (obdTask == null || obdTask?.Status == TaskStatus.RanToCompletion)
            {
                obdTask = new Task(OBD2Loop);
                obdTask.Start();
            }
        }

        void OBD2Loop()
        {
            // One args object is reused for every event, so handlers get the same instance with
            // RPM overwritten on each pass.
            OnOBDDataReceivedEventArgs OBDDataArgs = new OnOBDDataReceivedEventArgs();
            // The flag is cleared when the task starts, so a stop request made before the task
            // runs is ignored.
            stopOBDLoop = false;
            while (stopOBDLoop != true)
            {
                engineRPM = RPM();
                OBDDataArgs.RPM = engineRPM;
                onOBDDataReceived?.Invoke(this, OBDDataArgs);
            }

        }

        public string serialPortName()
        {
            if (Port.IsOpen == true)
            { return Port.PortName; }
            else
            { return ""; }

        }

        bool isConnected()
        {
            if (Port.IsOpen == false)
                return false;

            try
            {
                // ATI asks the adapter to identify itself; a failed write marks the link as down.
                Port.Write("ATI\n\r"); // port might fail here!!

            }
            catch
            {
                connectionEstablised = false;
                return false;
            }

            // The reply must contain "ELM327" followed by version characters; the matched text,
            // such as "ELM327 v1.5", becomes adapterName.
            Match matcher = new Regex(@"ELM327([0-9a-zA-Z. ]+)").Match(ReadResponse());
            if (matcher.Length > 0)
            {
                connectionEstablised = true;
                adapterName = matcher.ToString();
                return true;
            }
            else
            {
                connectionEstablised = false;
                adapterName = "Not connected";
                return false;
            }
        }

        ~OBDDataConnection()
        {
            // Releases the serial port when the object is finalized.
            Close();
        }

        bool Connect(String portName, System.Action<int> setProgress)
        {
            // Also runs with the port open (a device change, or startOBD again); it keeps its name.
            if (Port.IsOpen == false)
                Port.PortName = portName;
            usbPortName = portName;
            // 38400 baud and a 1 s write timeout; reads are bounded separately by the 3 s limit in
            // ReadResponse.
            Port.BaudRate = 38400;
            Port.WriteTimeout = 1000;
            connectionEstablised = false;
            adapterName = "Not connected";

            try
            {
                adapterName = "Searching...";
                // Progress rises by 12 per stage and reaches 96 before the final identity check.
                setProgress(12);
                Thread.Sleep(100);
                if (Port.IsOpen == false)
                    Port.Open();
                // ATZ resets the adapter. Each command waits for the ">" prompt, and a timeout
                // ends the connect with false.
                Port.Write("ATZ\n\r");
                string response = ReadResponse();
                if (response == "Error")
                    return false;

                setProgress(24);

                if (response == "Error")
                    return false;


                Port.Write("ATSP0\n\r");
                response = ReadResponse();
                if (response == "Error")
                    return false;

                setProgress(36);

                // This RPM request's reply is only checked for a timeout, not parsed.
                Port.Write("010C\n\r");
                response = ReadResponse();
                if (response == "Error")
                    return false;
                setProgress(48);

                // Headers, linefeeds, spaces and echo are turned off, so a reply is a bare string
                // like "410C1AF8", the shape Query parses.
                Port.Write("ATH0\n\r");
                response = ReadResponse();
                if (response == "Error")
                    return false;
                setProgress(60);

                Port.Write("ATL0\n\r");
                response = ReadResponse();
                if (response == "Error")
                    return false;
                setProgress(72);

                Port.Write("ATS0\n\r");
                response = ReadResponse();
                if (response == "Error")
                    return false;
                setProgress(84);

                Port.Write("ATE0\n\r");
                response = ReadResponse();
                if (response == "Error")
                    return false;
                setProgress(96);
            }
            catch
            {
                return false;
            }


            // Successful setup is not enough; the ATI identity check decides the result.
            return isConnected();

        }

        /// <summary>
        /// Errors while closing are swallowed, and the state fields are reset either way.
        /// </summary>
        public void Close()
        {
            if (Port.IsOpen == true)
            {
                try
                {
                    connectionEstablised = false;
                    Port.Close();
                }
                catch { }

            }

            adapterName = "Not connected";
            connectionEstablised = false;

        }

        /// <summary>
        /// Appends whatever has arrived until the buffer ends with the "&gt;" prompt. After 3000 ms
        /// it gives up and returns the sentinel "Error", which callers compare against. The loop
        /// polls without sleeping.
        /// </summary>
        string ReadResponse()
        {
            String returnString = "";
            Stopwatch serialTimeout = new Stopwatch();
            serialTimeout.Start();


            while (returnString.EndsWith(">") != true)
            {



                returnString += Port.ReadExisting();

                if (serialTimeout.ElapsedMilliseconds > 3000)
                {
                    adapterName = "Not connected";
                    return "Error";
                }
            }

            return returnString;
        }

        /// <summary>
        /// Sends a PID request and parses the reply into result. It returns false on a write or
        /// read failure, on a reply without the expected prefix, or on non-hex data. Example:
        /// "010C" answered by "410C1AF8\r\r&gt;" keeps the first line, drops its four prefix
        /// characters and converts "1AF8" to 6904.
        /// </summary>
        bool Query(string commandString, ref uint result)
        {
            string response;

            try
            {
                Port.Write(commandString + "\n\r");
                Thread.Sleep(100);
                response = ReadResponse();

            }
            catch { return false; }

            // Leading line breaks are dropped so the prefix test sees the first reply character.
            response = response.TrimStart('\n', '\r');

            String replyPrefix = "4" + commandString.Substring(1, 3);
            string resultString;
            // A timeout's "Error" or any other reply without the prefix fails here.
            if (response.StartsWith(replyPrefix))
            {
                String[] split = response.Split('\r');
                resultString = split[0].Substring(4, split[0].Length - 4);

            }
            else
            {
                return false;
            }




            try
            {
                result = Convert.ToUInt32(resultString, 16);
            }
            catch
            {
                return false;
            }

            return true;


        }
        /// <summary>
        /// Speed is the raw single byte, so 0x3C reads as 60; a failed query also reads as 0.
        /// </summary>
        public uint Speed()
        {
            uint result = 0;

            if (!Query(speedString, ref result))
            { return 0; }

            return result;
        }

        public int EngineTemperature()
        {

            uint result = 0;

            if (!Query(engineTemperatureString, ref result))
            { return 0; }

            // The coolant PID is offset by 40, so a raw 0x5A (90) reads as 50 and 0x1E (30) as -10.
            return (int)result - 40;
        }


            /// <summary>
            /// The two RPM bytes count quarter revolutions per minute, so a raw 6904 becomes 1726.
            /// </summary>
            public uint RPM()
        {
            uint result = 0;
            
            if (!Query(RPMString, ref result))
            { return 0; }

            return result / 4;
        }


    }





    /// <summary>
    /// RPM is the only value the loop publishes.
    /// </summary>
    public class OnOBDDataReceivedEventArgs : EventArgs
    {
        public uint RPM { get; set; }
    }
}
