/*
 * Turns board measurement lines into samples and checks the numbers. SampleTests sends whole or
 * split lines through the connection and reads the processed and averaged samples back, together
 * with the ambient values and the firmware version. ParserRuleTests passes strings straight to
 * Parse and covers the inertia-dyno torque, holding of rpm spikes, old firmware units, aux
 * scaling, two rpm sensors and the two-field code reply. Drum builds the lines of a steadily
 * accelerating drum for the inertia tests.
 */
using System;
using System.Linq;
using DataConnection;
using Xunit;

namespace Tests
{
    // J2: measurement lines from the board become processed and averaged samples.
    public class SampleTests : DynoTest
    {
        // Firmware 1.20: 240000 ticks of 125/3 ns is 10 ms a pulse, 0.2 s a revolution at 20
        // pulses, so 300 rpm. Load cell 100 on a 30 cm arm: 9.81 * 100 * 0.3 = 294.3 Nm.
        public const string LineA = "1.20:1:240000:5:100:0:0:250:45000:101325:0:0\n";
        // 16 fields: load cell 50 on line 1, and line 2 at 480000 ticks (150 rpm), manual brake 7.
        public const string LineB = "1.20:1:240000:5:50:0:0:250:45000:101325:0:0:480000:10:50:7\n";

        [Fact]
        public void LinesGiveProcessedAndAveragedSamples()
        {
            // The brake count is set before Connect, so the configuration sent to the board on
            // connecting already includes it.
            SensorAndBrakeConfig.SetNumberOfBrakes(1);
            Connect();
            OneProcessedSample a = Send(LineA, 1).processedDynoSample;
            Assert.Equal(300, a.roller1RPM, 6);
            Assert.Equal(294.3, a.wheelTorque, 6);
            // Wheel horsepower is torque times rpm over 7120.90898: 294.3 * 300 / 7120.90898 ≈
            // 12.40.
            Assert.Equal(294.3 * 300 / 7120.90898, a.wheelHP, 6);
            Assert.Equal(300, a.engineRPM, 6);
            // The timestamp covers 5 pulses of 10 ms, so 0.05 s.
            Assert.Equal(0.05, a.timeStamp, 9);
            // The raw fields 250, 45000 and 101325 give 25 °C, 45 % and 1013.25 hPa.
            Assert.Equal(25, dyno.ambientTemperature, 9);
            Assert.Equal(45, dyno.ambientHumidity, 9);
            Assert.Equal(1013.25, dyno.ambientPressure, 9);
            Assert.Equal("1.20", dyno.firmwareVersion);
            Device.Assert(() => board.Received.StartsWith("Divider:1Sensors:513PWMPeriod:20000PWM:0:0StepperInvertDir:0"));

            // Second sample, so Send waits for sample number 2.
            OnDataReceivedEventArgs b = Send(LineB, 2);
            Assert.Equal(147.15, b.processedDynoSample.wheelTorque, 6);
            Assert.Equal(150, b.processedDynoSample.instantEngineRPM, 6);
            Assert.Equal(7, dyno.manualBrakeControl);
            Assert.Equal((294.3 + 147.15) / 2, b.averagedDynoSample.wheelTorque, 6);
            Assert.Equal(300, b.averagedDynoSample.engineRPM, 6);
            Assert.Equal(150, b.averagedDynoSample.instantEngineRPM, 6);
            // The polled data set carries the same averaged horsepower that the event reported.
            Assert.Equal(b.averagedDynoSample.wheelHP, dyno.polledDataSet.wheelHP);
        }

        [Fact]
        public void LineSplitOverTwoReadsStillGivesItsSample()
        {
            Connect();
            // The first read holds a whole line plus the first three characters of the next one,
            // and the second read completes that line.
            Send(LineA + LineA.Substring(0, 3), 1);
            OneProcessedSample s = Send(LineA.Substring(3), 2).processedDynoSample;
            Assert.Equal("1.20", dyno.firmwareVersion);
            Assert.Equal(300, s.roller1RPM, 6);
        }

        [Fact]
        public void LineWithAFieldCountNotTakenGivesNoSample()
        {
            Connect();
            Send("1:2:3:4:5:6:7:8:9\n" + LineB, 1);
            // Waiting here lets a late sample arrive before the count is checked, so that Single
            // really proves only one sample came.
            System.Threading.Thread.Sleep(200);
            Assert.Single(Samples);
            Assert.Equal(147.15, Samples[0].processedDynoSample.wheelTorque, 6);
        }
    }

    // J2: the parser's rules, through serialPortParse as the serial handler calls it.
    public class ParserRuleTests : DynoTest
    {
        public ParserRuleTests()
        {
            // Connects without the board answering, because these tests only call Parse.
            Connect(false);
        }

        /// <summary>
        /// Firmware 1.20 lines of 5 pulses each from a drum speeding up at 2 rad/s² from 100 rad/s,
        /// with the given number of zero-pulse repeats of the last period after line 'at'.
        /// </summary>
        public static string[] Drum(int count, int at = 0, int repeats = 0)
        {
            double omega = 100;
            string[] lines = new string[count + repeats];
            for (int i = 0, n = 0; i < count; i++)
            {
                // One pulse lasts 1/20 of a revolution, counted in ticks of a 24 MHz clock (125/3
                // ns): at 100 rad/s, 2π / 100 / 20 s ≈ 3.1416 ms ≈ 75398 ticks.
                long ticks = (long)Math.Round(2 * Math.PI / omega / 20 * 24e6);
                lines[n++] = "1.20:1:" + ticks + ":5:0:0:0:250:0:0:0:0";
                // Repeat lines come only after line 'at', and each has a pulse count of 0 and the
                // same period.
                for (int r = 0; i == at && r < repeats; r++)
                    lines[n++] = "1.20:1:" + ticks + ":0:0:0:0:250:0:0:0:0";
                // Omega rises by 2 rad/s² over the 5 pulses of the line: 2 * 5 * 75398 / 24e6 ≈
                // 0.0314 rad/s on the first line.
                omega += 2 * 5 * ticks / 24e6;
            }
            return lines;
        }

        [Fact]
        public void InertiaDynoTorqueIsDrumInertiaTimesAcceleration()
        {
            Default.dynoType = "InertiaDyno";
            var samples = Parse(Drum(45));
            // For the first 40 samples the torque stays 0; after that it settles at 2.0 to 2
            // places.
            Assert.All(samples.Take(40), s => Assert.Equal(0, s.wheelTorque1));
            Assert.All(samples.Skip(40), s => Assert.Equal(2.0, s.wheelTorque, 2));
        }

        [Fact]
        public void InertiaDynoSkipsPacketsWithoutANewPulse()
        {
            Default.dynoType = "InertiaDyno";
            string[] lines = Drum(45, 20, 15);
            var samples = Parse(lines);
            Assert.Equal(45, samples.Count);
            Assert.All(samples.Skip(40), s => Assert.Equal(2.0, s.wheelTorque, 2));
            Default.dynoType = "BrakeDynoWLoadCell";
            // lines[21] is the first repeat; a load-cell brake dyno turns that line into a sample.
            Assert.Single(Parse(lines[21]));
        }

        [Fact]
        public void RPMSpikeIsHeldUntilReadingsSettleOrReturn()
        {
            string line = "1.20:1:{0}:5:0:0:0:250:0:0:0:0";
            // 240000, 360000 and 300000 ticks mean 300, 200 and 240 rpm; the first 200 is held at
            // 300 until the fourth 200 in a row, and the single 300 in between is held at 200.
            var rpm = Parse(new[] { 240000, 360000, 360000, 360000, 360000, 240000, 360000, 300000 }
                .Select(t => string.Format(line, t)).ToArray()).Select(s => Math.Round(s.roller1RPM)).ToArray();
            Assert.Equal(new double[] { 300, 300, 300, 300, 200, 200, 200, 240 }, rpm);
        }

        [Fact]
        public void OldFirmwareCountsNanosecondsAndUndividedPulses()
        {
            // For 1.05 the period is in ns (10 ms a pulse, so 300 rpm); the time stamp counts 5 ×
            // 2 = 10 pulses; the temperature field reads 2.5 here but 25 under 1.01.
            dyno.SetToothDivider(2);
            OneProcessedSample s = Parse("1.05:1:10000000:5:0:0:0:25:0:0:0:0")[0];
            Assert.Equal(300, s.roller1RPM, 6);
            Assert.Equal(0.1, s.timeStamp, 9);     // 10 pulses of 10 ms
            Assert.Equal(2.5, dyno.ambientTemperature, 9);
            Parse("1.01:1:10000000:5:0:0:0:25:0:0:0:0");
            Assert.Equal(25, dyno.ambientTemperature, 9);
        }

        [Fact]
        public void AuxVoltsMapOntoSensorUnits()
        {
            Default.maxSensorAux1 = 100;
            Default.minVoltAux3 = 2;
            Default.maxVoltAux3 = 2;
            Default.minSensorAux3 = 7;
            OneProcessedSample s = Parse("1.20:1:240000:5:0:470000:12345:250:0:0:940000:470000")[0];
            Assert.Equal(29.4, s.aux1, 9);      // 0.47 V through the 10k/4k7 divider is 1.47 V
            Assert.Equal(2.94, s.aux2, 9);
            Assert.Equal(7, s.aux3, 9);         // zero volt span
            Assert.Equal(123.45, s.EGT, 9);
        }

        [Fact]
        public void TwoRPMSensorsAverageRollersThroughTheGearRatio()
        {
            // With two rpm sensors and a gear ratio of 2, engine rpm is (300 + 150) / 2 × 2 = 450,
            // while horsepower adds up each roller's torque times its own rpm.
            SensorAndBrakeConfig.SetNumberOfRPMSensors(2);
            Default.gearRatio = 2;
            OneProcessedSample s = Parse("1.20:1:240000:5:100:0:0:250:0:0:0:0:480000:10:50:0")[0];
            Assert.Equal(450, s.engineRPM, 6);
            Assert.Equal(450, s.instantEngineRPM, 6);
            Assert.Equal((294.3 + 147.15) / 2, s.wheelTorque, 6);
            Assert.Equal((294.3 * 300 + 147.15 * 150) / 7120.90898, s.wheelHP, 6);
        }

        [Fact]
        public void TwoFieldReplyFillsTheEncryptedCode()
        {
            // A two-field line gives no sample; its two numbers go into encryptedCode instead.
            Assert.Empty(Parse("1234:5678"));
            Assert.Equal(new uint[] { 1234, 5678 }, dyno.encryptedCode);
        }
    }
}
