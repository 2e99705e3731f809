/*
 * Converts between brake positions as a percentage and stepper step counts, and derives the step
 * timer period. The step total, speed limit and acceleration limit are kept in saved settings.
 */
using Settings.Properties;

namespace DataConnection
{
    public static class Stepper
    {
        const uint stepperCounterFrequency = 100000;

        public static uint totalSteps { get => Settings.Properties.Settings.Default.totalSteps; set => Settings.Properties.Settings.Default.totalSteps = value; }
        public static uint maxStepperFreq { get => Settings.Properties.Settings.Default.maxStepperFreq; set => Settings.Properties.Settings.Default.maxStepperFreq = value; }

        public static uint maxStepperAccl { get => Settings.Properties.Settings.Default.maxStepperAccl; set => Settings.Properties.Settings.Default.maxStepperAccl = value; }

        /// <summary>
        /// Gives timer ticks per step at the maximum step rate, so 100000 / 1000 Hz = 100; integer
        /// division truncates.
        /// </summary>
        public static uint getStepperPeriod()
        {
            if (maxStepperFreq != 0) // avoid division by zero
                return stepperCounterFrequency / maxStepperFreq;
            else
                return 0;
        }

        /// <summary>
        /// Truncates toward zero, so 37.5 % of 2000 total steps gives 750.
        /// </summary>
        public static uint getAbsolutePos(double percentage)
        {
            return (uint)(totalSteps * (percentage / 100.0));
        }

        /// <summary>
        /// Inverse of getAbsolutePos in whole percent, truncated, so 751 of 2000 steps gives 37.
        /// </summary>
        public static int getRelativePos(int absPos)
        {
            //prevent div by 0 exception
            if (totalSteps != 0)
                return (int)((absPos * 100) / totalSteps);
            else
                return 0;
        }
    }
}
