using Settings;
using System.Management;
using System.Windows.Forms;

namespace DataConnection
{
    public static class AnalogOut
    {
        /// <summary>
        /// The voltage limits are kept in application settings rather than in fields of this class.
        /// </summary>
        public static double minVoltage
        {
            get
            {
                return Settings.Properties.Settings.Default.analogMinVoltage;
            }
            set
            {
                Settings.Properties.Settings.Default.analogMinVoltage = value;
            }
        }

        public static double maxVoltage
        {
            get
            {
                return Settings.Properties.Settings.Default.analogMaxVoltage;
            }
            set
            {
                Settings.Properties.Settings.Default.analogMaxVoltage = value;
            }
        }

        // Return a voltage value when input percentage is provided
        public static double GetAnalogVoltage(double percentage)
        {
            // The percentage is not clamped, so values outside 0–100 give voltages outside the
            // configured limits. With limits 1 V and 4 V, 50% gives 2.5 V.
            return (maxVoltage - minVoltage) * percentage / 100 + minVoltage;
        }

        // DAC value is calculated based on the percentage of desired voltage value between 0 and 100. When 0%, it's minimal voltage configured, when 100%, it's max voltage configured.
        public static ushort GetDACVal(double percentage)
        {
            // The cast truncates toward zero rather than rounding. For example, with limits 1 V
            // and 4 V, 50% gives 2.5 V, and 2.5 * 216 / 5 gives 108.
            return (ushort)(GetAnalogVoltage(percentage) * 216.0 / 5);
        }
    }
}
