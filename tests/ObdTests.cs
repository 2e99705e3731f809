/*
 * Runs the OBD connection against a simulated adapter whose Answer function turns each command
 * string into a reply; its Port is written into the settings so the connection opens it. The tests
 * check the progress reported while connecting, the adapter name, the decoded rpm, speed and
 * coolant values, the polling loop's event, connecting by itself when enabled, a gear ratio taken
 * from OBD rpm, and failure against a silent adapter. Dispose stops the loop and closes the
 * connection, then the base puts the settings back, and the adapter is released last.
 */
using System.Collections.Generic;
using DataConnection;
using Xunit;

namespace Tests
{
    // J8: the OBD-II adapter, played on a socat pty.
    public class ObdTests : DynoTest
    {
        private readonly Device adapter = new Device();
        /// <summary>
        /// The Answer lambda captures this field, so assigning it mid-test changes the next 0105
        /// reply without rebuilding the adapter.
        /// </summary>
        private string coolant = "5A";

        public ObdTests()
        {
            // 0x1AF8 quarter revolutions is 1726 rpm, 0x50 is 80 km/h, 0x5A is 50 °C, 0x1E is -10 °C.
            adapter.Answer = c => c == "ATZ" || c == "ATI" ? "ELM327 v1.5" : c.StartsWith("AT") ? "OK"
                : c == "010C" ? "410C1AF8" : c == "010D" ? "410D50" : c == "0105" ? "4105" + coolant : "NO DATA";
            Default.obdPort = adapter.Port;
        }

        public override void Dispose()
        {
            // The stop flag is raised before Close so that a loop started by the test has been
            // told to stop before its port goes away.
            obd.stopOBDLoop = true;
            obd.Close();
            base.Dispose();
            adapter.Dispose();
        }

        [Fact]
        public void AdapterConnectsAndAnswersQueries()
        {
            List<int> progress = new List<int>();
            Assert.True(obd.startOBD(progress.Add));
            // Eight progress steps of 12 each, ending at 96 rather than 100.
            Assert.Equal(new[] { 12, 24, 36, 48, 60, 72, 84, 96 }, progress);
            Assert.Equal("ELM327 v1.5", obd.adapterName);
            Assert.Equal(adapter.Port, obd.serialPortName());
            // 0x1AF8 is 6904 quarter revolutions, and 6904 / 4 = 1726.
            Assert.Equal(1726u, obd.RPM());
            Assert.Equal(80u, obd.Speed());
            // The OBD coolant offset of 40: 0x5A is 90 - 40 = 50, and later 0x1E is 30 - 40 = -10.
            Assert.Equal(50, obd.EngineTemperature());
            coolant = "1E";
            Assert.Equal(-10, obd.EngineTemperature());
            // Calling startOBD a second time while already connected still returns true.
            Assert.True(obd.startOBD(p => { }));    // again, while connected

            uint loopRPM = 0;
            obd.onOBDDataReceived += (sender, e) => loopRPM = e.RPM;
            obd.StartOBDLoop();
            Device.Assert(() => loopRPM == 1726 && obd.engineRPM == 1726);
        }

        [Fact]
        public void EnabledAdapterConnectsByItself()
        {
            Default.obdEnabled = true;
            // A new connection built while obdEnabled is set connects without startOBD; it is
            // closed here because Dispose only closes obd.
            OBDDataConnection own = new OBDDataConnection();
            Device.Assert(() => own.connectionEstablised);
            own.Close();
        }

        [Fact]
        public void GearRatioFollowsOBDEngineRPM()
        {
            Connect(false);     // no board plugged in: watchers of earlier OBD tests would answer it on the adapter's port
            Default.autoSetGearRatio = true;
            Default.engineRPMSource = "OBD2";
            Assert.True(obd.startOBD(p => { }));
            obd.StartOBDLoop();
            Device.Assert(() => obd.engineRPM == 1726);
            // The gear ratio is OBD engine rpm over the 300 rpm roller speed from LineA, 1726 /
            // 300 ≈ 5.7533, to 4 places.
            Assert.Equal(1726f / 300, Parse(SampleTests.LineA.Trim())[0].gearRatio, 4);
        }

        [Fact]
        public void SilentAdapterTimesOutAndIsClosed()
        {
            // With no Answer the adapter never replies, so startOBD gives false, the name reads
            // "Not connected" and the port name is empty.
            adapter.Answer = null;
            Assert.False(obd.startOBD(p => { }));
            Assert.Equal("Not connected", obd.adapterName);
            Assert.Equal("", obd.serialPortName());
        }
    }
}
