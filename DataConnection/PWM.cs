/*
 * Maps a requested brake percentage into the configured duty-cycle window, optionally inverted,
 * and converts it to an on-time in timer units. The period and limits live in saved settings.
 */
using Settings.Properties;


namespace DataConnection
{
    public static class PWM
    {
        /// <summary>
        /// Holds the last result of SetDutyCycle; GetRawDutyCycle reads it, so SetDutyCycle must
        /// run first.
        /// </summary>
        static double PWMPercentage;
        const uint MAX_PERIOD = 20000;


        public static uint periodUs { get => Settings.Properties.Settings.Default.PWMPeriod; set => Settings.Properties.Settings.Default.PWMPeriod = value; }
        public static double minDuty { get => Settings.Properties.Settings.Default.minDuty; set => Settings.Properties.Settings.Default.minDuty = value; }
        public static double maxDuty { get => Settings.Properties.Settings.Default.maxDuty; set => Settings.Properties.Settings.Default.maxDuty = value; }
        public static bool invertSignal { get => Settings.Properties.Settings.Default.invertPWM; set => Settings.Properties.Settings.Default.invertPWM = value; }


        /// <summary>
        /// 0 % maps to minDuty and 100 % to maxDuty. With 10 and 90, 25 % gives 30, or 70 when
        /// inverted.
        /// </summary>
        public static double SetDutyCycle(double percentage)
        {
            // calculate duty cycle, also mind inversion flag
            var delta = (maxDuty - minDuty) / 100;
            PWMPercentage = minDuty + (delta * percentage);
           
            if (invertSignal == true)
                PWMPercentage = 100 - PWMPercentage;

            return PWMPercentage;
        }
        public static uint GetDutyCycle(double percentage)
        {
            SetDutyCycle(percentage);
            return GetRawDutyCycle();
        }
        /// <summary>
        /// The stored percentage is applied to the period, so 30 % of a 20000 period gives 6000,
        /// truncated to a whole count.
        /// </summary>
        public static uint GetRawDutyCycle()
        {
            // calculate on-period timer value
            return (uint)(PWMPercentage * GetRawPeriod() / 100);
        }

        public static uint GetRawPeriod()
        {
            return Settings.Properties.Settings.Default.PWMPeriod;
        }
    }
}
