using System;
using System.Windows.Forms;
using DataConnection;

namespace Example
{
    /// <summary>
    /// A host's part and no more: connects the OBD-II adapter named as the argument, if any, then
    /// the board, prints each averaged sample, and ends when the board is unplugged.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            OBDDataConnection obd = new OBDDataConnection();
            if (args.Length > 0)
            {
                Settings.Properties.Settings.Default.obdPort = args[0];
                bool connected = obd.startOBD(progress => Console.WriteLine("OBD-II adapter on " + args[0] + ": " + progress + " %"));
                Console.WriteLine("OBD-II adapter: " + (connected ? obd.adapterName : "not connected"));
                if (connected)
                    obd.StartOBDLoop();
            }

            DynoDataConnection dyno = new DynoDataConnection(ref obd);
            Console.WriteLine(dyno.dynoConnectionEstablished ? "Board found" : "Board not found, waiting for it");

            bool unplugged = false;
            dyno.OnDataConnectionChange += (sender, e) =>
            {
                Console.WriteLine(e.dynoConnected ? "Board connected" : "Board unplugged");
                unplugged = !e.dynoConnected;
            };
            dyno.OnDynoDataReceived += (sender, e) =>
            {
                OneProcessedSample a = e.averagedDynoSample;
                Console.WriteLine("engine {0,6:F0} rpm   wheel torque {1,6:F1} Nm   wheel power {2,6:F2} hp   OBD engine {3,5} rpm",
                    a.engineRPM, a.wheelTorque, a.wheelHP, obd.engineRPM);
            };

            // The data-rate timer needs a Windows Forms message loop; it ends on the loop's thread.
            Timer exitTimer = new Timer { Interval = 100 };
            exitTimer.Tick += (sender, e) => { if (unplugged) Application.ExitThread(); };
            exitTimer.Start();
            Application.Run();

            dyno.CloseDynoDataConnection();
            obd.stopOBDLoop = true;
            obd.Close();
        }
    }
}
