/*
 * Drives a connected board through the library's command and logging calls and checks what reaches
 * the board's pty, the log files, the data rate and a debug writer. Each test connects first, so
 * the board has already received Divider:1 at the default divider before the command under test.
 * Assertions compare the whole received text.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DataConnection;
using Xunit;

namespace Tests
{
    // J3 to J7: commands to the board, logging, pausing, the data rate and the debug log.
    public class BoardCommandTests : DynoTest
    {
        [Fact]
        public void ProgramBrakeSendsTheConfiguredBrakeType()
        {
            SensorAndBrakeConfig.SetNumberOfBrakes(1);
            Connect();
            dyno.ProgramBrake(50, 25);
            SensorAndBrakeConfig.SetBrakeType(SensorAndBrakeConfig.ANALOG_BRAKE_TYPE);
            dyno.ProgramBrake(50, 25);
            SensorAndBrakeConfig.SetBrakeType(SensorAndBrakeConfig.STEPPER_BRAKE_TYPE);
            dyno.ProgramBrake(50, 25);
            // With one brake, each brake type turns the demands 50 and 25 into its own command:
            // PWM duties 10000 and 5000 of the 20000 period, DAC values 108 and 54, and stepper
            // position 2000 of 4000 steps for the first demand.
            Device.Assert(() => board.Received == "Divider:1PWM:10000:5000AnalogOut:108:54GotoStepperPos:2000");
        }

        [Fact]
        public void LoggingWritesEachRawLineToTheFirstFreeLogFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Default.baseDirectory = dir;
            Connect();
            dyno.StartLogging();
            Send(SampleTests.LineA + SampleTests.LineB, 2);
            // The pause lets the raw lines reach the file before StopLogging closes it; the second
            // run must take the next free number rather than overwrite the first.
            Thread.Sleep(200);
            dyno.StopLogging();
            dyno.StartLogging();
            Send(SampleTests.LineA, 3);
            Thread.Sleep(200);
            dyno.StopLogging();
            Assert.Equal(SampleTests.LineA + SampleTests.LineB, File.ReadAllText(Path.Combine(dir, "IxvaTor0.log")));
            Assert.Equal(SampleTests.LineA, File.ReadAllText(Path.Combine(dir, "IxvaTor1.log")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void WhileParsingIsStoppedNoSampleAndNoCommand()
        {
            Connect();
            dyno.StopParsingSerialPort();
            board.Send(SampleTests.LineA);
            dyno.ProgramBrake(50, 50);
            Thread.Sleep(300);
            Assert.Empty(Samples);
            Assert.Equal("Divider:1", board.Received);
            dyno.ResumeParsingSerialPort();
            Send(SampleTests.LineA, 1);
        }

        [Fact]
        public void DataRateFollowsIncomingLines()
        {
            Connect();
            Device.Assert(() =>
            {
                board.Send(SampleTests.LineA);
                Thread.Sleep(30);
                // DoEvents pumps the Windows Forms message loop so the rate timer can tick; each
                // round sends another line until the rate turns positive.
                Application.DoEvents();
                return dyno.dataSetUpdateFrequency > 0;
            });
        }

        [Fact]
        public void DebugWriterGetsTheCommandsSent()
        {
            Connect();
            MemoryStream log = new MemoryStream();
            dyno.debugWriter = new StreamWriter(log) { AutoFlush = true };
            dyno.SetPWMPeriod(1000);
            Assert.Contains("PWMPeriod:1000", Encoding.ASCII.GetString(log.ToArray()));
        }
    }
}
