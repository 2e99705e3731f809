/*
 * Keeps the sensor and brake configuration as bit flags in one short, read from saved settings,
 * and answers how many RPM sensors, load cells and brakes of each type are fitted. Each setter
 * changes bits in the shared word and assigns the whole word back to the settings object. Brake
 * count and brake type are held apart: the BRAKE1 and BRAKE2 bits give the count, and the stepper
 * or analog bit picks the type, with neither meaning PWM. Setting the RPM sensor count can also
 * change the brake count.
 */
namespace DataConnection
{
    public static class SensorAndBrakeConfig
    {
        /// <summary>
        /// Each flag is a single bit, so flags combine with | and are tested with &amp;.
        /// </summary>
        private const short LOADCELL_ATTACHED = 1;
        private const short EGT_ATTACHED = 2;
        private const short AUX1_ATTACHED = 4;
        private const short DUMMY = 8;
        private const short BME280_ATTACHED = 16;
        private const short AUX2_ATTACHED = 32;
        private const short AUX3_ATTACHED = 64;
        private const short LOADCELL2_ATTACHED = 128;
        private const short RPM2_ATTACHED = 256;
        private const short BRAKE1_ATTACHED = 512;
        private const short BRAKE2_ATTACHED = 1024;
        private const short STEPPER_BRAKE = 2048;
        private const short ANALOG_BRAKE = 4096;
        private const short PWM_BRAKE = 8192;

        /// <summary>
        /// Brake type codes returned by BrakeTypeAttached and taken by SetBrakeType; they are
        /// codes, not bit masks.
        /// </summary>
        public const int PWM_BRAKE_TYPE = 0;
        public const int STEPPER_BRAKE_TYPE = 1;
        public const int ANALOG_BRAKE_TYPE = 2;



        /// <summary>
        /// The static initializer reads the setting once, when the class is first used; later
        /// changes go through this field.
        /// </summary>
        public static short sensorAndBrakeConfigWord =(short) (Settings.Properties.Settings.Default.sensorAndBrakeConfig);

        public static int stepperAbsolutePosition = 0;

        /// <summary>
        /// Bit 256 set means two sensors; otherwise one is reported, never zero.
        /// </summary>
        public static uint NumberOfRPMSensors()
        {
            if ((sensorAndBrakeConfigWord & RPM2_ATTACHED) != 0) return 2;
            else return 1;
        }

        public static uint NumberOfLoadCells()
        {
            if ((sensorAndBrakeConfigWord & LOADCELL2_ATTACHED) != 0) return 2;
            else return 1;
        }

        /// <summary>
        /// PWM is the default type, so a stepper or analog bit rules PWM brakes out. The count then
        /// follows the brake bits, where BRAKE2 counts only together with BRAKE1: 512|1024 gives 2,
        /// and 1024 alone gives 0.
        /// </summary>
        public static uint NumberOfPWMBrakes()
        {
            if ((sensorAndBrakeConfigWord & ANALOG_BRAKE) != 0 || (sensorAndBrakeConfigWord & STEPPER_BRAKE) != 0)
                return 0;

            if (((sensorAndBrakeConfigWord & BRAKE1_ATTACHED) != 0) && ((sensorAndBrakeConfigWord & BRAKE2_ATTACHED) != 0))
                return 2;
            else if ((sensorAndBrakeConfigWord & BRAKE1_ATTACHED) != 0)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Same counting as for PWM brakes, but it requires the analog bit.
        /// </summary>
        public static uint NumberOfAnalogBrakes()
        {
            if ((sensorAndBrakeConfigWord & ANALOG_BRAKE) == 0)
                return 0;

            if (((sensorAndBrakeConfigWord & BRAKE1_ATTACHED) != 0) && ((sensorAndBrakeConfigWord & BRAKE2_ATTACHED) != 0))
                return 2;
            else if ((sensorAndBrakeConfigWord & BRAKE1_ATTACHED) != 0)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Same counting again, but it requires the stepper bit.
        /// </summary>
        public static uint NumberOfStepperBrakes()
        {
            if ((sensorAndBrakeConfigWord & STEPPER_BRAKE) == 0)
                return 0;

            if (((sensorAndBrakeConfigWord & BRAKE1_ATTACHED) != 0) && ((sensorAndBrakeConfigWord & BRAKE2_ATTACHED) != 0))
                return 2;
            else if ((sensorAndBrakeConfigWord & BRAKE1_ATTACHED) != 0)
                return 1;
            else
                return 0;
        }



        /// <summary>
        /// 1 sets BRAKE1 and clears BRAKE2, 2 sets both, and any other value, such as 0 or 3,
        /// clears both. Returns the updated word widened to int.
        /// </summary>
        public static int SetNumberOfBrakes(uint nBrakes)
        {
            if(nBrakes==1)
            {
                sensorAndBrakeConfigWord |= BRAKE1_ATTACHED;
                sensorAndBrakeConfigWord &= ~BRAKE2_ATTACHED;
            }
            else if(nBrakes==2)
            {
                sensorAndBrakeConfigWord |= BRAKE1_ATTACHED;
                sensorAndBrakeConfigWord |= BRAKE2_ATTACHED;
            }
            else
            {
                sensorAndBrakeConfigWord &= ~BRAKE1_ATTACHED;
                sensorAndBrakeConfigWord &= ~BRAKE2_ATTACHED;
            }

            Settings.Properties.Settings.Default.sensorAndBrakeConfig = sensorAndBrakeConfigWord;
            return sensorAndBrakeConfigWord;
        }

        /// <summary>
        /// Both type bits are cleared first so that at most one is set. PWM_BRAKE_TYPE or any
        /// unknown code leaves both clear, which reads back as PWM.
        /// </summary>
        public static int SetBrakeType(uint type)
        {
            sensorAndBrakeConfigWord &= ~STEPPER_BRAKE;
            sensorAndBrakeConfigWord &= ~ANALOG_BRAKE;

            if (type == STEPPER_BRAKE_TYPE)
                sensorAndBrakeConfigWord |= STEPPER_BRAKE;
            else if (type == ANALOG_BRAKE_TYPE)
                sensorAndBrakeConfigWord |= ANALOG_BRAKE;

            Settings.Properties.Settings.Default.sensorAndBrakeConfig = sensorAndBrakeConfigWord;
            return sensorAndBrakeConfigWord;
        }

        /// <summary>
        /// Unlike the per-type counts, BRAKE2 alone already reports 2 here.
        /// </summary>
        public static int NumberOfBrakes()
        {
            if ((sensorAndBrakeConfigWord & BRAKE2_ATTACHED) != 0)
                return 2;
            else if ((sensorAndBrakeConfigWord & BRAKE1_ATTACHED) != 0)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// If both type bits are set, stepper is reported.
        /// </summary>
        public static int BrakeTypeAttached()
        {
            if ((sensorAndBrakeConfigWord & STEPPER_BRAKE) != 0)
                return STEPPER_BRAKE_TYPE;
            else if ((sensorAndBrakeConfigWord & ANALOG_BRAKE) != 0)
                return ANALOG_BRAKE_TYPE;
            else
                return PWM_BRAKE_TYPE;
        }

        public static int SetNumberOfLoadCells(uint nLoadCells)
        {
            if (nLoadCells == 2)
                sensorAndBrakeConfigWord |= LOADCELL2_ATTACHED;
            else
                sensorAndBrakeConfigWord &= ~LOADCELL2_ATTACHED;

            Settings.Properties.Settings.Default.sensorAndBrakeConfig = sensorAndBrakeConfigWord;
            return sensorAndBrakeConfigWord;
        }

        /// <summary>
        /// When brakes are fitted, the brake count is made to match the sensor count. For example,
        /// word 512 (one brake) with two sensors becomes 512|1024|256 = 1792, and going back to one
        /// sensor gives 512. With no brakes, only the RPM bit changes.
        /// </summary>
        public static int SetNumberOfRPMSensors(uint nRPMSensors)
        {
            if (nRPMSensors == 2)
            {
                sensorAndBrakeConfigWord |= RPM2_ATTACHED;
                if (NumberOfBrakes() != 0)
                {
                    sensorAndBrakeConfigWord |= BRAKE1_ATTACHED;
                    sensorAndBrakeConfigWord |= BRAKE2_ATTACHED;
                }
            }
            else
            {
                sensorAndBrakeConfigWord &= ~RPM2_ATTACHED;
                if(NumberOfBrakes()!=0)
                {
                    sensorAndBrakeConfigWord |= BRAKE1_ATTACHED;
                    sensorAndBrakeConfigWord &= ~BRAKE2_ATTACHED;
                }
            }
            Settings.Properties.Settings.Default.sensorAndBrakeConfig = sensorAndBrakeConfigWord;
            return sensorAndBrakeConfigWord;
        }

        /// <summary>
        /// Channels 1 and 2 select AUX1 and AUX2; any other channel number maps to AUX3.
        /// </summary>
        public static void SetAuxAttached(bool attached, int channel)
        {
            short mask;
            if (channel == 1) mask = AUX1_ATTACHED;
            else if (channel == 2) mask = AUX2_ATTACHED;
            else mask = AUX3_ATTACHED;

            if (attached)
                sensorAndBrakeConfigWord |= mask;
            else
                sensorAndBrakeConfigWord &= (short)~mask;

            Settings.Properties.Settings.Default.sensorAndBrakeConfig = sensorAndBrakeConfigWord;
        }

        /// <summary>
        /// Uses the same channel mapping as SetAuxAttached.
        /// </summary>
        public static bool AuxAttached(int channel)
        {
            int mask;

            if (channel == 1) mask = AUX1_ATTACHED;
            else if (channel == 2) mask = AUX2_ATTACHED;
            else mask = AUX3_ATTACHED;

            return (sensorAndBrakeConfigWord & mask) > 0;
        }

        /// <summary>
        /// The setting is assigned only when the bit actually changed.
        /// </summary>
        public static void SetBme280Attached(bool attached)
        {
            short prevVal = sensorAndBrakeConfigWord;

            if (attached)
                sensorAndBrakeConfigWord |= BME280_ATTACHED;
            else
                sensorAndBrakeConfigWord &= ~BME280_ATTACHED;

            if(prevVal!=sensorAndBrakeConfigWord)
                Settings.Properties.Settings.Default.sensorAndBrakeConfig = sensorAndBrakeConfigWord;
        }

    }
}
