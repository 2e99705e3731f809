/*
 * Checks the bits of the shared sensor and brake configuration word as SensorAndBrakeConfig's
 * setters and getters use them: brake count and type, rpm sensor count and aux channels. Each test
 * ends by comparing Default.sensorAndBrakeConfig with the live word, which shows that every setter
 * writes the word back to the settings. The base class restores the word and the settings after
 * each test.
 */
using DataConnection;
using Xunit;

namespace Tests
{
    // J10: the sensor and brake configuration word, kept in the settings.
    public class SensorAndBrakeConfigTests : TestSettings
    {
        /// <summary>
        /// Reads the live word on each use, so every check sees the latest setter's result.
        /// </summary>
        private static short Word => SensorAndBrakeConfig.sensorAndBrakeConfigWord;

        [Fact]
        public void SecondBrakeCountsInPerTypeCountersOnlyWithTheFirst()
        {
            // With bit 1024 alone, NumberOfBrakes reports 2 but the PWM counter reports 0.
            SensorAndBrakeConfig.sensorAndBrakeConfigWord = 1024;    // BRAKE2 alone
            Assert.Equal(0u, SensorAndBrakeConfig.NumberOfPWMBrakes());
            Assert.Equal(2, SensorAndBrakeConfig.NumberOfBrakes());

            SensorAndBrakeConfig.SetNumberOfBrakes(2);
            Assert.Equal(2u, SensorAndBrakeConfig.NumberOfPWMBrakes());
            // Changing the type moves the two brakes from the PWM counter to the analog counter.
            SensorAndBrakeConfig.SetBrakeType(SensorAndBrakeConfig.ANALOG_BRAKE_TYPE);
            Assert.Equal(0u, SensorAndBrakeConfig.NumberOfPWMBrakes());
            Assert.Equal(2u, SensorAndBrakeConfig.NumberOfAnalogBrakes());
            Assert.Equal(0u, SensorAndBrakeConfig.NumberOfStepperBrakes());

            SensorAndBrakeConfig.SetNumberOfBrakes(1);
            Assert.Equal(1u, SensorAndBrakeConfig.NumberOfAnalogBrakes());
            Assert.Equal(Word, Default.sensorAndBrakeConfig);
            // Asking for 3 brakes leaves the word reporting 0 brakes.
            SensorAndBrakeConfig.SetNumberOfBrakes(3);
            Assert.Equal(0, SensorAndBrakeConfig.NumberOfBrakes());
            Assert.Equal(Word, Default.sensorAndBrakeConfig);
        }

        [Fact]
        public void UnknownBrakeTypeReadsBackAsPWM()
        {
            SensorAndBrakeConfig.SetBrakeType(SensorAndBrakeConfig.STEPPER_BRAKE_TYPE);
            Assert.Equal(SensorAndBrakeConfig.STEPPER_BRAKE_TYPE, SensorAndBrakeConfig.BrakeTypeAttached());
            Assert.Equal(Word, Default.sensorAndBrakeConfig);

            // Type 7 matches no known type; it reads back as PWM with bits 2048 and 4096 both
            // clear.
            SensorAndBrakeConfig.SetBrakeType(7);
            Assert.Equal(SensorAndBrakeConfig.PWM_BRAKE_TYPE, SensorAndBrakeConfig.BrakeTypeAttached());
            Assert.Equal(0, Word & (2048 | 4096));
            Assert.Equal(Word, Default.sensorAndBrakeConfig);
        }

        [Fact]
        public void RPMSensorCountMovesBrakeBitsOnlyWhenABrakeIsFitted()
        {
            // Without a brake, setting two rpm sensors leaves the brake count at 0; with one brake
            // fitted it raises the count to 2, and going back to one sensor brings it back to 1.
            SensorAndBrakeConfig.SetNumberOfBrakes(0);
            SensorAndBrakeConfig.SetNumberOfRPMSensors(2);
            Assert.Equal(2u, SensorAndBrakeConfig.NumberOfRPMSensors());
            Assert.Equal(0, SensorAndBrakeConfig.NumberOfBrakes());
            Assert.Equal(Word, Default.sensorAndBrakeConfig);

            SensorAndBrakeConfig.SetNumberOfBrakes(1);
            SensorAndBrakeConfig.SetNumberOfRPMSensors(2);
            Assert.Equal(2, SensorAndBrakeConfig.NumberOfBrakes());
            SensorAndBrakeConfig.SetNumberOfRPMSensors(1);
            Assert.Equal(1u, SensorAndBrakeConfig.NumberOfRPMSensors());
            Assert.Equal(1, SensorAndBrakeConfig.NumberOfBrakes());
            Assert.Equal(Word, Default.sensorAndBrakeConfig);
        }

        [Fact]
        public void AuxChannelsOneTwoAndAnyOtherAddressTheirOwnBits()
        {
            // Starting from 0: aux 1 sets bit 4 and aux 5 sets bit 64, which AuxAttached(3) also
            // reads, so every channel other than 1 and 2 shares bit 64; aux 2 sets bit 32.
            SensorAndBrakeConfig.sensorAndBrakeConfigWord = 0;
            SensorAndBrakeConfig.SetAuxAttached(true, 1);
            SensorAndBrakeConfig.SetAuxAttached(true, 5);
            Assert.Equal(4 | 64, Word);
            Assert.True(SensorAndBrakeConfig.AuxAttached(3));
            Assert.False(SensorAndBrakeConfig.AuxAttached(2));
            SensorAndBrakeConfig.SetAuxAttached(true, 2);
            SensorAndBrakeConfig.SetAuxAttached(false, 1);
            Assert.Equal(32 | 64, Word);
            Assert.Equal(Word, Default.sensorAndBrakeConfig);
        }
    }
}
