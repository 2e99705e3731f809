/*
 * Checks the brake output scalings directly against settings: PWM duty from the demand, duty
 * range, inversion and period. It also checks stepper period and positions, including zero limits,
 * and DAC values between analog voltage limits.
 */
using DataConnection;
using Xunit;

namespace Tests
{
    // J9: brake output scaling.
    public class BrakeOutputTests : TestSettings
    {
        [Fact]
        public void PWMDutyCycleMapsDemandOntoDutyRangeAndPeriod()
        {
            Default.minDuty = 10;
            Default.maxDuty = 90;
            // 25 % of the 10 to 90 range is 30 %, 6000 of the default 20000 period; inverted it is
            // 70 %, 14000, and 700 of a 1000 period.
            Assert.Equal(6000u, PWM.GetDutyCycle(25));
            Default.invertPWM = true;
            Assert.Equal(14000u, PWM.GetDutyCycle(25));
            Default.PWMPeriod = 1000;
            Assert.Equal(700u, PWM.GetDutyCycle(25));
        }

        [Fact]
        public void StepperPeriodAndPositionsGuardAgainstZero()
        {
            Assert.Equal(50u, Stepper.getStepperPeriod());
            Assert.Equal(1000u, Stepper.getAbsolutePos(25));
            Assert.Equal(25, Stepper.getRelativePos(1000));
            Default.maxStepperFreq = 0;
            Default.totalSteps = 0;
            Assert.Equal(0u, Stepper.getStepperPeriod());
            Assert.Equal(0, Stepper.getRelativePos(1000));
        }

        [Fact]
        public void AnalogOutScalesBetweenVoltageLimits()
        {
            Default.analogMinVoltage = 1;
            Default.analogMaxVoltage = 4;
            Assert.Equal(108, AnalogOut.GetDACVal(50));
            Assert.Equal(43, AnalogOut.GetDACVal(0));
        }
    }
}
