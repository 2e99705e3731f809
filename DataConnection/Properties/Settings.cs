/*
 * Holds the library's tunable values in a per-user store through ApplicationSettingsBase. Each
 * property reads and writes its slot by name through the base indexer. A slot with no saved value
 * takes its DefaultSettingValue string, converted to the property's type. The host and tests reach
 * them through the shared Default instance, so a value set in one place is seen everywhere.
 */
using System.Configuration;

namespace Settings.Properties
{
    /// <summary>
    /// The library's settings, one user-scoped value each with a working default. The host saves
    /// them with Save().
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized makes access to this single instance thread-safe; it is built once, on
        /// first use of the class.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Each getter unboxes straight back to the declared type, so the stored value must have
        /// exactly that type: a double slot holding an int would throw InvalidCastException.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0.2")]
        public double RPMSpikeThreshold { get => (double)this["RPMSpikeThreshold"]; set => this["RPMSpikeThreshold"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public double drumInertia { get => (double)this["drumInertia"]; set => this["drumInertia"] = value; }

        [UserScopedSetting, DefaultSettingValue("30")]
        public double torqueArmLength { get => (double)this["torqueArmLength"]; set => this["torqueArmLength"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public double calGain1 { get => (double)this["calGain1"]; set => this["calGain1"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public double calGain2 { get => (double)this["calGain2"]; set => this["calGain2"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double calOffset1 { get => (double)this["calOffset1"]; set => this["calOffset1"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double calOffset2 { get => (double)this["calOffset2"]; set => this["calOffset2"] = value; }

        /// <summary>
        /// Each aux channel defaults to a 0 to 5 voltage range and an equal 0 to 5 sensor range.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public double minVoltAux1 { get => (double)this["minVoltAux1"]; set => this["minVoltAux1"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double minVoltAux2 { get => (double)this["minVoltAux2"]; set => this["minVoltAux2"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double minVoltAux3 { get => (double)this["minVoltAux3"]; set => this["minVoltAux3"] = value; }

        [UserScopedSetting, DefaultSettingValue("5")]
        public double maxVoltAux1 { get => (double)this["maxVoltAux1"]; set => this["maxVoltAux1"] = value; }

        [UserScopedSetting, DefaultSettingValue("5")]
        public double maxVoltAux2 { get => (double)this["maxVoltAux2"]; set => this["maxVoltAux2"] = value; }

        [UserScopedSetting, DefaultSettingValue("5")]
        public double maxVoltAux3 { get => (double)this["maxVoltAux3"]; set => this["maxVoltAux3"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double minSensorAux1 { get => (double)this["minSensorAux1"]; set => this["minSensorAux1"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double minSensorAux2 { get => (double)this["minSensorAux2"]; set => this["minSensorAux2"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double minSensorAux3 { get => (double)this["minSensorAux3"]; set => this["minSensorAux3"] = value; }

        [UserScopedSetting, DefaultSettingValue("5")]
        public double maxSensorAux1 { get => (double)this["maxSensorAux1"]; set => this["maxSensorAux1"] = value; }

        [UserScopedSetting, DefaultSettingValue("5")]
        public double maxSensorAux2 { get => (double)this["maxSensorAux2"]; set => this["maxSensorAux2"] = value; }

        [UserScopedSetting, DefaultSettingValue("5")]
        public double maxSensorAux3 { get => (double)this["maxSensorAux3"]; set => this["maxSensorAux3"] = value; }

        /// <summary>
        /// With minDuty 10 and maxDuty 90, a 25 % demand becomes 10 + 0.25 × 80 = 30 % of
        /// PWMPeriod, which is 6000 at the default 20000.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public double minDuty { get => (double)this["minDuty"]; set => this["minDuty"] = value; }

        [UserScopedSetting, DefaultSettingValue("100")]
        public double maxDuty { get => (double)this["maxDuty"]; set => this["maxDuty"] = value; }

        /// <summary>
        /// With limits 1 and 4, a 50 % demand is expected to give DAC value 108 and 0 % to give 43.
        /// At the defaults 0 and 5, 50 % also gives 108 and 25 % gives 54.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public double analogMinVoltage { get => (double)this["analogMinVoltage"]; set => this["analogMinVoltage"] = value; }

        [UserScopedSetting, DefaultSettingValue("5")]
        public double analogMaxVoltage { get => (double)this["analogMaxVoltage"]; set => this["analogMaxVoltage"] = value; }

        /// <summary>
        /// Sent to the board as Divider:N when it connects, for example Divider:3 for 3. After a
        /// line reporting firmware 1.17, a connection sends Divider1: and Divider2: instead, both 1
        /// at these defaults.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public uint pulseDivider { get => (uint)this["pulseDivider"]; set => this["pulseDivider"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public uint pulseDivider2 { get => (uint)this["pulseDivider2"]; set => this["pulseDivider2"] = value; }

        [UserScopedSetting, DefaultSettingValue("20")]
        public uint pulsesPerDynoRev { get => (uint)this["pulsesPerDynoRev"]; set => this["pulsesPerDynoRev"] = value; }

        [UserScopedSetting, DefaultSettingValue("20")]
        public uint pulsesPerDynoRev2 { get => (uint)this["pulsesPerDynoRev2"]; set => this["pulsesPerDynoRev2"] = value; }

        /// <summary>
        /// At the default 20000, ProgramBrake(50, 25) sends PWM:10000:5000, one duty per demand;
        /// with a period of 1000, a 70 % duty becomes 700.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("20000")]
        public uint PWMPeriod { get => (uint)this["PWMPeriod"]; set => this["PWMPeriod"] = value; }

        /// <summary>
        /// A 50 % demand is sent as GotoStepperPos:2000 and 25 % maps to 1000 steps. With 0 total
        /// steps, the reverse mapping gives 0 rather than dividing by zero.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("4000")]
        public uint totalSteps { get => (uint)this["totalSteps"]; set => this["totalSteps"] = value; }

        /// <summary>
        /// At 2000 the stepper period is 50; at 0 it is 0 rather than a division by zero.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2000")]
        public uint maxStepperFreq { get => (uint)this["maxStepperFreq"]; set => this["maxStepperFreq"] = value; }

        [UserScopedSetting, DefaultSettingValue("1000")]
        public uint maxStepperAccl { get => (uint)this["maxStepperAccl"]; set => this["maxStepperAccl"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public float gearRatio { get => (float)this["gearRatio"]; set => this["gearRatio"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int sensorAndBrakeConfig { get => (int)this["sensorAndBrakeConfig"]; set => this["sensorAndBrakeConfig"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool autoSetGearRatio { get => (bool)this["autoSetGearRatio"]; set => this["autoSetGearRatio"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool compensateForBrakeMOI { get => (bool)this["compensateForBrakeMOI"]; set => this["compensateForBrakeMOI"] = value; }

        /// <summary>
        /// Inversion takes the duty from the other end: the 30 % example above becomes 70 %, 14000
        /// of 20000.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool invertPWM { get => (bool)this["invertPWM"]; set => this["invertPWM"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool invertStepperDir { get => (bool)this["invertStepperDir"]; set => this["invertStepperDir"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool stepperCWCCWEn { get => (bool)this["stepperCWCCWEn"]; set => this["stepperCWCCWEn"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool obdEnabled { get => (bool)this["obdEnabled"]; set => this["obdEnabled"] = value; }

        /// <summary>
        /// Logging writes here, each run into the next unused numbered file; "." is the process's
        /// working directory.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue(".")]
        public string baseDirectory { get => (string)this["baseDirectory"]; set => this["baseDirectory"] = value; }

        [UserScopedSetting, DefaultSettingValue("BrakeDynoWLoadCell")]
        public string dynoType { get => (string)this["dynoType"]; set => this["dynoType"] = value; }

        [UserScopedSetting, DefaultSettingValue("Load cell1 RPM")]
        public string rpm1Function { get => (string)this["rpm1Function"]; set => this["rpm1Function"] = value; }

        [UserScopedSetting, DefaultSettingValue("Engine RPM")]
        public string rpm2Function { get => (string)this["rpm2Function"]; set => this["rpm2Function"] = value; }

        [UserScopedSetting, DefaultSettingValue("RPM2 input port")]
        public string engineRPMSource { get => (string)this["engineRPMSource"]; set => this["engineRPMSource"] = value; }

        /// <summary>
        /// Empty until the host sets it; the example host stores its first argument here before
        /// starting the OBD-II connection.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string obdPort { get => (string)this["obdPort"]; set => this["obdPort"] = value; }
    }
}
