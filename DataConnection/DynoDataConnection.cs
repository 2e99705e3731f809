/*
 * Turns the text lines a dyno board sends over a USB serial port into engine and roller speed,
 * torque, power and sensor readings, and sends brake and stepper commands back as short text
 * commands. A WMI lookup finds the board's COM port, and a device-change watcher reruns that setup
 * whenever the board is plugged in or removed. Each complete line goes through serialPortParse,
 * which fills a reused raw sample and passes it through spike filtering to ProcessSample.
 * ProcessSample and PostProcessAndDispatchSample then build a processed sample, smooth it and
 * raise OnDynoDataReceived. A WinForms timer turns the recent line rate into
 * dataSetUpdateFrequency and counts down the pause that follows a failed write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Management;
using Properties = Settings.Properties;
using System.Globalization;

namespace DataConnection
{
    public class DynoDataConnection : System.ComponentModel.Component
    {       
        // **************************************************************
        // ***** USER FUNCTIONS *****************************************
        // **************************************************************          

        public DateTime timeStampStart;
        public DateTime timeStampEnd;

        public bool isLogging = false;

        /// <summary>
        /// Kept only so that ProcessSample can read engineRPM from it when the engine RPM source
        /// setting is "OBD2".
        /// </summary>
        private OBDDataConnection OBD2ConnLocal;

        private double lastKnownGoodT1 = 0;
        private double lastKnownGoodT2 = 0;

        /// <summary>
        /// Last values passed to ProgramBrake, kept whatever brake type is attached.
        /// </summary>
        public double brakeVal1 = 0;
        public double brakeVal2 = 0;

        public float rawPID;
        public float RPMError;
        public float KpTimesError;
        public float KiTimesIntegratedError;
        public float KdTimesDErrorDt;

        /// <summary>
        /// COM port name from the last lookup, or the text "Invalid" when the board was not found.
        /// </summary>
        private string usbSerialPortName;

        private ComPortSearcher comPort = new ComPortSearcher();

        /// <summary>
        /// Set in comPortSetup. WriteToDyno sends nothing while it is false.
        /// </summary>
        public bool dynoConnectionEstablished = false;

        public string firmwareVersion;

        /// <summary>
        /// Parsed from the first field of each data line. It stays 0 until the first line arrives,
        /// and both comPortSetup and serialPortParse choose the command and scaling format from it.
        /// </summary>
        public float firmwareVersionNumber = 0;

        /// <summary>
        /// Bit flags from the second field of each data line. Bit 0x10 drives bme280Attached.
        /// </summary>
        public ushort sensorsAttached = 0;

        public ushort manualBrakeControl = 0;

        public double ambientTemperature;
        public double ambientPressure;
        public double ambientHumidity = 0;

        public bool bme280Attached = false;

        /// <summary>
        /// The last duty cycles sent. Every PWM command carries both values, so changing one
        /// channel resends the other unchanged.
        /// </summary>
        private uint PWMDutyCycle1 = 0;
        private uint PWMDutyCycle2 = 0;

        /// <summary>
        /// Makes sure initBrakeAndSensors runs once, after the first batch of lines. It is set back
        /// to false only on the disconnect path of comPortSetup, and only when
        /// OnDataConnectionChange has a subscriber.
        /// </summary>
        private bool brakeAndSensorsInitialized = false;

        /// <summary>
        /// Number of 100 ms timer ticks during which WriteToDyno drops commands after a failed
        /// write. A value of 10 gives about one second.
        /// </summary>
        private uint writePause = 0;

        private bool RPM1SpikeDetected = false;
        private bool RPM2SpikeDetected = false;

        /// <summary>
        /// Sliding window of the last smoothingFactor processed samples.
        /// PostProcessAndDispatchSample averages over it.
        /// </summary>
        private List<OneProcessedSample> averageDataSet = new List<OneProcessedSample>();
        private static uint smoothingFactor = 5;   // this has to be odd and greater than 2

        /// <summary>
        /// Most recent averaged sample, replaced on every dispatch for callers that poll instead of
        /// subscribing.
        /// </summary>
        public OneProcessedSample polledDataSet = new OneProcessedSample();

        public double maxNoise = 0;

        /// <summary>
        /// Mean of the last 25 raw load cell 1 values, updated on every data line whether or not a
        /// sample is processed.
        /// </summary>
        public double averageLoadCellReading = 0;
        public double averageLoadCellReading2 = 0;

        /// <summary>
        /// Raw samples kept for the inertia calculation. gearRatioDataSet is always added to and
        /// trimmed together with it, so an index refers to the same sample in both lists.
        /// </summary>
        private List<OneRawSample> inertiaDataSet = new List<OneRawSample>();
        private List<float> gearRatioDataSet = new List<float>();

        /// <summary>
        /// A single instance reused for every line. Fields that a shorter packet does not carry,
        /// such as dynoPulseT2 and loadCell2 when fewer than 15 fields arrive, keep their values
        /// from earlier packets.
        /// </summary>
        private OneRawSample polledRawDynoSample = new OneRawSample();

        public List<short> loadCellReadings = new List<short>();
        public List<short> loadCellReadings2 = new List<short>();

        private List<double> RPMReadings = new List<double>();
        private List<double> RPMReadings2 = new List<double>();

        /// <summary>
        /// Fraction of the reference period that a new period may differ by before it counts as a
        /// spike. RemoveSpikes reloads it from settings on every call.
        /// </summary>
        public double RPMCutoffWindow = Properties.Settings.Default.RPMSpikeThreshold;

        /// <summary>
        /// Text after the last newline of earlier reads, joined to the front of the next read so
        /// that a line split across reads is parsed whole.
        /// </summary>
        private string dataStringPart1 = "";

        /// <summary>
        /// WMI watcher on Win32_DeviceChangeEvent. Its query is swapped between device arrival and
        /// removal by comPortSetup.
        /// </summary>
        private ManagementEventWatcher serialPortWatcher = new ManagementEventWatcher();
        private WqlEventQuery serialPortQuery;

        /// <summary>
        /// Angular acceleration of drum 1 and drum 2 from the last inertia window, in rad/s per
        /// second.
        /// </summary>
        private double dOmegaDt = 0;
        private double dOmegaDt2 = 0;

        /// <summary>
        /// Multiplies every load cell torque and every inertia torque before power is derived from
        /// it, so power scales by the same factor.
        /// </summary>
        public double horsePowerCorrectionFactor = 1.0;

        // for inertia dyno
        private List<double> lastDrumOmegas = new List<double>();
        private List<double> sumOfTs = new List<double>();
        private List<double> lastDomegaDts = new List<double>();

        /// <summary>
        /// Pulse count multiplier used only for firmware older than 1.08. SetToothDivider,
        /// SetToothDivider1 and SetToothDivider2 all overwrite it.
        /// </summary>
        private uint toothDivider = Properties.Settings.Default.pulseDivider;

        /// <summary>
        /// When false, received lines are still logged and used for the rate, but they are not
        /// parsed.
        /// </summary>
        private bool processSerialPort = true;

        public OneProcessedSample processedDynoSample = new OneProcessedSample();

        /// <summary>
        /// Set by StartLogging and StopLogging. While true, every complete received line is written
        /// to logWriter.
        /// </summary>
        private bool logToFile;
        private StreamWriter logWriter;
        /// <summary>
        /// Optional sink for command and connection trace text. While it is null, DebugWriteLine
        /// writes nothing.
        /// </summary>
        public StreamWriter debugWriter;

        // this struct should be populated every time a new set of data is polled from the Dyno.
        private struct OneRawSample
        {
            public double dynoPulseT;
            /// <summary>
            /// Time covered by this packet, computed as the per-pulse period times the pulse count.
            /// It is summed to get the time span of an inertia window.
            /// </summary>
            public double sampleT;
            public double sampleT2;
            public UInt16 numberOfDynoPulses;               // number of dyno magnet passes between last packet of data
            /// <summary>
            /// Raw counts. CalculateBrakePower turns them into force with calGain1 and calOffset1.
            /// </summary>
            public Int16 loadCell;
            /// <summary>
            /// Raw value that ProcessSensorReadings divides by 1e6 to get volts before the input
            /// divider is applied.
            /// </summary>
            public Int32 aux1;
            public Int32 EGT;                               // one-tenth of a degree
            public Int32 aux2;
            public Int32 aux3;
            public double dynoPulseT2;                      // rpm line #2
            public UInt16 numberOfDynoPulses2;              // rpm line #2
            public Int16 loadCell2;                         // load cell #2
        };

        /// <summary>
        /// Raised from PostProcessAndDispatchSample for every processed sample. Because SerialPort
        /// raises DataReceived on a worker thread, handlers run on that thread and not on the UI
        /// thread.
        /// </summary>
        public event DynoDataReceivedEventHandler OnDynoDataReceived;
        public event DynoConnectionChangedEventHandler OnDataConnectionChange;

        /// <summary>
        /// Picks the first free name IxvaTor0.log, IxvaTor1.log and so on in baseDirectory. For
        /// example, if files 0 and 1 exist it creates IxvaTor2.log. If anything throws, logging
        /// simply stays off.
        /// </summary>
        public void StartLogging()
        {
            try
            {
                int counter = 0;
                string fileName = Properties.Settings.Default.baseDirectory + "\\IxvaTor" + counter.ToString() + ".log";

                while (File.Exists(fileName))
                {
                    counter += 1;
                    fileName = Properties.Settings.Default.baseDirectory + "\\IxvaTor" + counter.ToString() + ".log";
                }

                logWriter = new StreamWriter(File.Open(fileName, FileMode.Create));

                logToFile = true;
            }
            catch { }
        }

        /// <summary>
        /// Closes the log file. The exception is swallowed if logging never started and logWriter
        /// is null.
        /// </summary>
        public void StopLogging()
        {
            logToFile = false;
            try { logWriter.Flush(); logWriter.Close(); } catch { }

        }

        /// <summary>
        /// Clears the smoothing and inertia buffers so that no old samples are mixed into the
        /// averages after ResumeParsingSerialPort.
        /// </summary>
        public void StopParsingSerialPort()
        {
            processSerialPort = false;
            averageDataSet.Clear();
            inertiaDataSet.Clear();
            gearRatioDataSet.Clear();
        }

        public void ResumeParsingSerialPort()
        {
            processSerialPort = true;
        }

        /// <summary>
        /// Time per line in seconds for up to the last 25 batches. CalculateDataSetFrequency
        /// averages it.
        /// </summary>
        private List<double> dataPeriodList = new List<double>();

        /// <summary>
        /// Published line rate in Hz. The timer sets it to 0 for any 100 ms tick with no new data.
        /// </summary>
        public double dataSetUpdateFrequency = 0;
        private double dataSetFrequency = 0;

        Random random = new Random();
        /// <summary>
        /// Receives the two numbers of any data line that has exactly two colon-separated fields.
        /// </summary>
        public uint[] encryptedCode = new uint[2];

        public SerialPort serialPort1 = new SerialPort();
        private System.Windows.Forms.Timer dataSetTimer = new System.Windows.Forms.Timer();
        private bool dataSetUpdated = false;

        /// <summary>
        /// Start time for the next rate measurement. comPortSetup sets it just before the port
        /// opens.
        /// </summary>
        DateTime previousTimeStamp;

        /// <summary>
        /// Only the OBD connection reference is stored. The watcher handler is attached before
        /// comPortSetup runs, so the first lookup can already start the watcher, and that lookup
        /// may show a MessageBox if the port fails to open.
        /// </summary>
        public DynoDataConnection(ref OBDDataConnection OBD2Conn)
        {
            serialPort1.BaudRate = 115200;
            serialPort1.DataReceived += new SerialDataReceivedEventHandler(serialPort1_DataReceived);
            OBD2ConnLocal = OBD2Conn;
            serialPort1.WriteTimeout = 500;
            serialPort1.ReadTimeout = 500;
            dataSetTimer.Interval = 100;
            dataSetTimer.Tick += new EventHandler(UpdateDataSetFrequency_Tick);
            dataSetTimer.Start();

            serialPortWatcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);

            comPortSetup();
        }

        private void WriteToDyno(string s)
        {
            // A command is dropped without notice when the board is not connected, during the
            // pause after a failed write, or while parsing is stopped.
            if (dynoConnectionEstablished == true && writePause == 0 && processSerialPort == true)
            {
                try
                {
                    DebugWriteLine(s);
                    serialPort1.Write(s);
                }
                catch
                {
                    // Any write failure, such as the 500 ms write timeout, stops commands for 10
                    // timer ticks.
                    writePause = 10;
                    if (debugWriter != null)
                    {
                        DebugWriteLine("Dyno write timeout");
                    }
                }
            }
        }

        /// <summary>
        /// Only the branch for the configured brake type sends a command. The stepper branch uses
        /// only brakeValue1, and no command is sent for any other brake type.
        /// </summary>
        public void ProgramBrake(double brakeValue1, double brakeValue2)
        {
            brakeVal1 = brakeValue1;
            brakeVal2 = brakeValue2;
            if (SensorAndBrakeConfig.BrakeTypeAttached() == SensorAndBrakeConfig.PWM_BRAKE_TYPE)
            {
                SetPWMDutyCycle(PWM.GetDutyCycle(brakeValue1), PWM.GetDutyCycle(brakeValue2));
            }
            else if (SensorAndBrakeConfig.BrakeTypeAttached() == SensorAndBrakeConfig.ANALOG_BRAKE_TYPE)
            {
                SetAnalogVoltageOut(AnalogOut.GetDACVal(brakeValue1), AnalogOut.GetDACVal(brakeValue2));
            }
            else if (SensorAndBrakeConfig.BrakeTypeAttached() == SensorAndBrakeConfig.STEPPER_BRAKE_TYPE)
            {
                RunStepperToAbsPos(Stepper.getAbsolutePos(brakeValue1));
            }
        }

        public void SetToothDivider(uint divider)
        {
            // Single-line divider command. comPortSetup sends it for firmware older than 1.17.
            string s = "Divider:" + divider.ToString();
            WriteToDyno(s);
            toothDivider = divider;
        }


        public void CheckIxvaTorBoardAttached(uint code)
        {
            // Sends the code and does not wait. No reply is read here.
            string s = "Code:" + code.ToString();
            WriteToDyno(s);
        }

        public void SetToothDivider1(uint divider)
        {
            // Per-line divider commands that comPortSetup sends for firmware 1.17 and later. Both
            // store their value in the one shared toothDivider.
            string s = "Divider1:" + divider.ToString();
            WriteToDyno(s);
            toothDivider = divider;
        }

        public void SetToothDivider2(uint divider)
        {
            string s = "Divider2:" + divider.ToString();
            WriteToDyno(s);
            toothDivider = divider;
        }

        public void ProgramSensorAndBrakeConfig()
        {
            string s = "Sensors:" + SensorAndBrakeConfig.sensorAndBrakeConfigWord.ToString();
            WriteToDyno(s);
        }

        public void IxviroTest()
        {
            // random.Next() is non-negative, and the cast and % 24 give a divider from 0 to 23.
            // toothDivider is left unchanged.
            ushort divider = (ushort)random.Next();
            divider %= 24;

            string s = "Divider:" + divider.ToString();
            WriteToDyno(s);
        }

        public void SetPWMDutyCycle1(uint dutyCycle)
        {
            PWMDutyCycle1 = dutyCycle;
            string s = "PWM:" + PWMDutyCycle1.ToString() + ":" + PWMDutyCycle2.ToString();
            WriteToDyno(s);
        }

        public void SetPWMDutyCycle2(uint dutyCycle)
        {
            PWMDutyCycle2 = dutyCycle;
            string s = "PWM:" + PWMDutyCycle1.ToString() + ":" + PWMDutyCycle2.ToString();
            WriteToDyno(s);
        }

        public void SetPWMDutyCycle(uint dutyCycle1, uint dutyCycle2)
        {
            PWMDutyCycle1 = dutyCycle1;
            PWMDutyCycle2 = dutyCycle2;
            string s = "PWM:" + PWMDutyCycle1.ToString() + ":" + PWMDutyCycle2.ToString();
            WriteToDyno(s);
        }

        public void SetPWMPeriod(uint PWMPeriod)
        {
            string s = "PWMPeriod:" + PWMPeriod.ToString();
            WriteToDyno(s);
        }

        public void SetAnalogVoltageOut(ushort DACVal1, ushort DACVal2)
        {
            string s = "AnalogOut:" + DACVal1.ToString() + ":" + DACVal2.ToString();
            WriteToDyno(s);
        }

        public void RunStepperDelta(int steps)
        {
            string s = "StepperDelta:" + steps.ToString();
            WriteToDyno(s);
        }

        public void RunStepperToAbsPos(uint pos)
        {
            string s = "GotoStepperPos:" + pos.ToString();
            WriteToDyno(s);
        }

        public void ProgramMaxStepperSpeed(uint speed)
        {
            string s = "StepperMaxSpeed:" + speed.ToString();
            WriteToDyno(s);
        }

        public void ProgramMaxStepperAccl(uint maxAccl)
        {
            string s = "StepperMaxAccl:" + maxAccl.ToString();
            WriteToDyno(s);
        }

        public void ProgramStepperAbsPos(uint absPos)
        {
            string s = "StepperAbsPos:" + absPos.ToString();
            WriteToDyno(s);
        }

        public void ProgramStepperDirInvert(bool invertDir)
        {
            // The firmware receives a flag of 1 or 0, not the words true or false.
            UInt16 val = 0;
            if (invertDir == true)
                val = 1;

            string s = "StepperInvertDir:" + val.ToString();
            WriteToDyno(s);
        }

        public void ProgramStepperCCWEn(bool CCWEn)
        {
            UInt16 val = (CCWEn) ? (UInt16)1 : (UInt16)0;
            string s = "StepperCCWEn:" + val.ToString();

            WriteToDyno(s);
        }

        public bool LaunchBootLoader()
        {
            // Writes directly, skipping the checks in WriteToDyno, so the request goes out
            // whenever the port is open. It returns false when the port is closed or the write
            // throws.
            try
            {
                if (serialPort1.IsOpen == true)
                {
                    serialPort1.Write("Bootloader:");
                    return true;
                }    
            }
            catch { }
            return false;
        }

        // *************************************************************
        // ***** USER GUI HANDLER **************************************
        // *************************************************************

        public void CloseDynoDataConnection()
        {
            // The watcher is stopped first so that a device event cannot rerun comPortSetup and
            // reopen the port while it closes.
            serialPortWatcher.Stop();
            dataSetTimer.Stop();
            if (serialPort1.IsOpen)
                try { serialPort1.Close(); } catch { }
        }

        /// <summary>
        /// Looks up the board by USB VID/PID. Afterwards it watches device arrival (EventType 2)
        /// when the board is absent or its port fails to open, or device removal (EventType 3)
        /// when its port is open, and is rerun on each such event.
        /// </summary>
        private void comPortSetup()
        {
            // This method runs from the constructor and again from the WMI watcher thread on each
            // device event. FindIxvaTorSerialPort returns either "COMn" or "Invalid".
            ComPortSearcher c = new ComPortSearcher();
            OnDynoConnectionChangeEventArgs dynoConnectionArgs = new OnDynoConnectionChangeEventArgs();     //event when dyno is connected

            usbSerialPortName = c.FindIxvaTorSerialPort();

            if (usbSerialPortName == "Invalid")
            {
                // The board is gone, so the port is closed and connection-change subscribers are
                // told it is disconnected.
                if (serialPort1.IsOpen)
                    try
                    {
                        serialPort1.Close();
                    }
                    catch { }
                
                dynoConnectionEstablished = false;
                DebugWriteLine("Connection to IxvaTor lost");

                if (OnDataConnectionChange != null)
                {
                    brakeAndSensorsInitialized = false;
                    dynoConnectionArgs.dynoConnected = false;
                    OnDataConnectionChange(this, dynoConnectionArgs);

                }

                // While disconnected, only device arrival (EventType 2) is watched.
                serialPortQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
            }
            else
            {
                dynoConnectionEstablished = true;
                DebugWriteLine("Connection to IxvaTor established");

                // If the port is already open, it stays in use.
                if (serialPort1.IsOpen == false)
                {
                    serialPort1.PortName = usbSerialPortName;
                    previousTimeStamp = DateTime.Now;   // the first data rate counts from here

                    try { serialPort1.Open(); }
                    catch (System.SystemException exMessage) { dynoConnectionEstablished = false; MessageBox.Show(exMessage.Message); }

                    // If the first Open failed, it is tried once more. If that also fails,
                    // dynoConnectionEstablished ends false and the watcher waits for arrival
                    // again.
                    if (dynoConnectionEstablished == false && usbSerialPortName != "Invalid")
                    {
                        dynoConnectionEstablished = true;
                        serialPort1.PortName = usbSerialPortName;

                        try { serialPort1.Open(); }
                        catch (System.SystemException exMessage) { dynoConnectionEstablished = false; MessageBox.Show(exMessage.Message); }
                    }
                }
                // Right after a new connection no line has been parsed yet, so
                // firmwareVersionNumber is still 0 unless an earlier session set it, and the
                // single "Divider:" command is chosen.
                if (firmwareVersionNumber < 1.17f)
                {
                    SetToothDivider(Properties.Settings.Default.pulseDivider);
                }
                else
                {
                    SetToothDivider1(Properties.Settings.Default.pulseDivider);
                    SetToothDivider2(Properties.Settings.Default.pulseDivider2);
                }

                if (OnDataConnectionChange != null)
                {
                    dynoConnectionArgs.dynoConnected = dynoConnectionEstablished;
                    if (OnDataConnectionChange != null) { OnDataConnectionChange(this, dynoConnectionArgs); }
                }

                // While open, the watcher waits for removal (EventType 3). If both opens failed,
                // it waits for arrival (EventType 2).
                serialPortQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = " + (dynoConnectionEstablished ? "3" : "2"));
            }
            // The watcher has to be stopped before its Query can be replaced and it is started
            // again.
            serialPortWatcher.Stop();
            serialPortWatcher.Query = serialPortQuery;
            serialPortWatcher.Start();
        }

        private void initBrakeAndSensors()
        {
            // Called once after the first batch of received lines. It sends the sensor and brake
            // word, puts any PWM or analog brake at zero output, and always sends the four stepper
            // settings.
            ProgramSensorAndBrakeConfig();

            // Handshake with YD firmware
            if (SensorAndBrakeConfig.NumberOfPWMBrakes() > 0)
            {
                SetPWMPeriod(PWM.GetRawPeriod());
                // Both PWM channels start at the duty cycle for a brake value of 0.
                SetPWMDutyCycle(PWM.GetDutyCycle(0), PWM.GetDutyCycle(0));
            }
            if (SensorAndBrakeConfig.NumberOfAnalogBrakes() > 0)
            {
                SetAnalogVoltageOut(0, 0);
            }

            ProgramStepperDirInvert(Properties.Settings.Default.invertStepperDir);
            ProgramMaxStepperSpeed(Properties.Settings.Default.maxStepperFreq);
            ProgramMaxStepperAccl(Properties.Settings.Default.maxStepperAccl);
            ProgramStepperCCWEn(Properties.Settings.Default.stepperCWCCWEn);
        }

        /// <summary>
        /// Raised on a WMI thread for each matching device event. It reruns the whole lookup, so an
        /// unrelated USB device arriving or leaving also triggers it.
        /// </summary>
        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            comPortSetup();
        }

        // ***** Routines ******
        private OneProcessedSample ProcessSensorReadings(OneRawSample s)
        {
            // Only timeStamp and the aux and EGT fields are filled here. Speed, torque and power
            // are set by the caller.
            OneProcessedSample ps = new OneProcessedSample();

            double m;
            double b;

            double resistor1 = 10000;
            double resistor2 = 4700;
            double resistor3 = 4700;
            double resistor4 = 10000;

            if (s.dynoPulseT != 0)
            {
                ps.timeStamp = s.sampleT;
            }
            else if (s.dynoPulseT2 != 0)
            {
                ps.timeStamp = s.sampleT2;
            }
            else
            {
                ps.timeStamp = 0.01;
            }
            
            
            // A linear map from volts to sensor units through the configured end points. For
            // example, 0.5–4.5 V mapped to 0–100 gives m = 25 and b = −12.5, so 2.5 V reads 50. A
            // zero voltage span gives m = 0, so every reading equals minSensorAux1.
            if (Properties.Settings.Default.maxVoltAux1 - Properties.Settings.Default.minVoltAux1 == 0)
            {
                m = 0;
            }
            else
            {
                m = (Properties.Settings.Default.maxSensorAux1 - Properties.Settings.Default.minSensorAux1) / (Properties.Settings.Default.maxVoltAux1 - Properties.Settings.Default.minVoltAux1);
            }
            b = Properties.Settings.Default.minSensorAux1 - (m * Properties.Settings.Default.minVoltAux1);
            // The Xcoordinate is in volt
            double acquiredVoltaux1 = (s.aux1 / 1e6) * (((resistor1 + resistor2) / (resistor2)));
            ps.aux1 = (acquiredVoltaux1 * m) + b;
            // The raw EGT is divided by 100, so 45000 becomes 450.
            ps.EGT = (double)s.EGT / 100; 

            // Sensors 2
            if (Properties.Settings.Default.maxVoltAux2 - Properties.Settings.Default.minVoltAux2 == 0)
            {
                m = 0;
            }
            else
            {
                m = (Properties.Settings.Default.maxSensorAux2 - Properties.Settings.Default.minSensorAux2) / (Properties.Settings.Default.maxVoltAux2 - Properties.Settings.Default.minVoltAux2);
            }
            b = Properties.Settings.Default.minSensorAux2 - (m * Properties.Settings.Default.minVoltAux2);
            // The Xcoordinate is in volt
            double acquiredVoltaux2 = (s.aux2 / 1e6) * (((resistor3 + resistor4) / (resistor3)));
            ps.aux2 = (acquiredVoltaux2 * m) + b;

            // Sensors 3
            if (Properties.Settings.Default.maxVoltAux3 - Properties.Settings.Default.minVoltAux3 == 0)
            {
                m = 0;
            }
            else
            {
                m = (Properties.Settings.Default.maxSensorAux3 - Properties.Settings.Default.minSensorAux3) / (Properties.Settings.Default.maxVoltAux3 - Properties.Settings.Default.minVoltAux3);
            }
            b = Properties.Settings.Default.minSensorAux3 - (m * Properties.Settings.Default.minVoltAux3);
            // The Xcoordinates i in volt
            double acquiredVolt = (s.aux3 / 1e6) * (((resistor3 + resistor4) / resistor3));
            ps.aux3 = (acquiredVolt * m) + b;

            return ps;
        }

        /// <summary>
        /// Only wheelHP, wheelTorque, EGT, engineRPM, timeStamp and aux1–aux3 are averaged over the
        /// window. The instant values and the gear ratio come from the newest sample, and every
        /// other field of averagedSample is left as constructed.
        /// </summary>
        private void PostProcessAndDispatchSample(OneProcessedSample s)
        {
            OnDataReceivedEventArgs args = new OnDataReceivedEventArgs();
            OneProcessedSample averagedSample = new OneProcessedSample();

            averageDataSet.Add(s);
            // The window holds at most smoothingFactor (5) samples. It starts shorter, so the
            // first averages use fewer samples.
            while (averageDataSet.Count > smoothingFactor)
            {
                averageDataSet.RemoveAt(0);
            }

            averagedSample.wheelHP = averageDataSet.Average(x => x.wheelHP);
            averagedSample.wheelTorque = averageDataSet.Average(x => x.wheelTorque);
            averagedSample.EGT = averageDataSet.Average(x => x.EGT);
            averagedSample.engineRPM = averageDataSet.Average(x => x.engineRPM);
            averagedSample.timeStamp = averageDataSet.Average(x => x.timeStamp);
            averagedSample.aux1 = averageDataSet.Average(x => x.aux1);
            averagedSample.aux2 = averageDataSet.Average(x => x.aux2);
            averagedSample.aux3 = averageDataSet.Average(x => x.aux3);

            averagedSample.instantEngineRPM = s.instantEngineRPM;
            averagedSample.instantRoller1RPM = s.instantRoller1RPM;
            averagedSample.instantRoller2RPM = s.instantRoller2RPM;
            averagedSample.gearRatio = s.gearRatio;

            polledDataSet = averagedSample;

            // Subscribers get both the unsmoothed sample and the averaged one.
            args.processedDynoSample = s;
            args.averagedDynoSample = averagedSample;

            OnDynoDataReceived?.Invoke(this, args);

            return;
        }

        /// <summary>
        /// Torque is force times arm length, with force = gain × (raw − offset). For example, gain
        /// 0.01, raw 1100 and offset 100 give 10, times 9.81 gives 98.1, and times 50 / 100 gives
        /// 49.05 before the correction factor. At 1000 roller RPM, power is 49.05 × 1000 /
        /// 7120.90898 ≈ 6.89.
        /// </summary>
        private void CalculateBrakePower(OneRawSample s, ref OneProcessedSample p)
        {
            // wheel torque and hp values are calculated in these equations. Basic physics and algebra.
            double gain1 = Properties.Settings.Default.calGain1;
            double gain2 = Properties.Settings.Default.calGain2;
            double calOff1 = Properties.Settings.Default.calOffset1;
            double calOff2 = Properties.Settings.Default.calOffset2;

            double radius = Properties.Settings.Default.torqueArmLength;

            // Torque 1
            double forceInNewton = gain1 * (s.loadCell - calOff1);
            p.wheelTorque1 = (9.81 * forceInNewton) * (radius / 100.0);
            p.wheelTorque1 = p.wheelTorque1 * horsePowerCorrectionFactor;
            // Power uses the roller RPM already stored in p, so the caller has to set roller1RPM
            // and roller2RPM before calling this.
            p.wheelHP1 = p.wheelTorque1 * p.roller1RPM / 7120.90898;

            forceInNewton = gain2 * (s.loadCell2 - calOff2);
            p.wheelTorque2 = (9.81 * forceInNewton) * (radius / 100.0);
            p.wheelTorque2 = p.wheelTorque2 * horsePowerCorrectionFactor;
            p.wheelHP2 = p.wheelTorque2 * p.roller2RPM / 7120.90898;
        }

        private void ProcessSample(OneRawSample s)
        {
            // With smoothingFactor 5 the buffer limit is 40 and the cut-off is 20.
            UInt32 inertiaCutOffBegin = smoothingFactor * 4;   // numbers to skip in calculation, used as the bend
            UInt32 inertiaBufferLength = smoothingFactor * 8;

            string dynoType = Properties.Settings.Default.dynoType;
            double drumInertia = Properties.Settings.Default.drumInertia;        // kg/m2

            double dynoRPM = 0;
            double dynoRPM2 = 0;
            // dynoPulseT is seconds per revolution, so 0.04 s gives 60 / 0.04 = 1500 RPM. A zero
            // period leaves the RPM at 0.
            if (s.dynoPulseT != 0)
            {
                dynoRPM = 60 / s.dynoPulseT; // rev per minute
            }
            if (s.dynoPulseT2 != 0)
            {
                dynoRPM2 = 60 / s.dynoPulseT2;
            }
            OneProcessedSample p = ProcessSensorReadings(s);

            // RPM line #1 mapping to true roller speed. Load cell1/2 RPM take second dyno count for RPM
            if (Properties.Settings.Default.rpm1Function == "Load cell1+2 RPM")
            {
                p.roller1RPM = dynoRPM;
                p.roller2RPM = dynoRPM;
            }
            else if (Properties.Settings.Default.rpm2Function == "Load cell1+2 RPM")
            {
                p.roller1RPM = dynoRPM2;
                p.roller2RPM = dynoRPM2;
            }
            else
            {
                p.roller1RPM = dynoRPM;
                p.roller2RPM = dynoRPM2;
            }

            // Gear ratio   engine/roller
            double gearRatio;
            if (Properties.Settings.Default.autoSetGearRatio == true)
            {
                // The ratio is engine RPM over roller RPM. Either RPM being 0, or a source setting
                // that matches no branch, falls back to a ratio of 10. For example, 6000 engine
                // RPM at 1500 roller RPM gives 4.
                double rollerRPM = 0;
                double engRPM = 0;

                // Calculate gear ratio RPM
                if (SensorAndBrakeConfig.NumberOfRPMSensors() == 2)
                {
                    // average of both rollers
                    rollerRPM = (dynoRPM + dynoRPM2) / 2;
                }
                else
                {
                    if (Properties.Settings.Default.rpm1Function == "Load cell1 RPM" || Properties.Settings.Default.rpm1Function == "Load cell1+2 RPM")
                    {
                        rollerRPM = dynoRPM;
                    }
                    else if (Properties.Settings.Default.rpm2Function == "Load cell2 RPM" || Properties.Settings.Default.rpm2Function == "Load cell1+2 RPM")
                    {
                        rollerRPM = dynoRPM2;
                    }
                }

                // Calculate engine RPM
                if ((Properties.Settings.Default.rpm1Function == "Engine RPM") && (Properties.Settings.Default.engineRPMSource == "RPM1 input port"))
                {
                    engRPM = dynoRPM;
                }
                else if ((Properties.Settings.Default.rpm2Function == "Engine RPM") && (Properties.Settings.Default.engineRPMSource == "RPM2 input port"))
                {
                    engRPM = dynoRPM2;
                }
                else if (Properties.Settings.Default.engineRPMSource == "OBD2")
                {
                    engRPM = OBD2ConnLocal.engineRPM;
                }

                // Calculate gear ratio
                if (rollerRPM == 0 || engRPM == 0)
                {
                    gearRatio = 10;
                }
                else
                {
                    gearRatio = engRPM / rollerRPM;
                }
                p.gearRatio = (float)gearRatio;
            }
            else
            {
                p.gearRatio = Properties.Settings.Default.gearRatio;
            }

            // Instant gear ratio
            gearRatio = p.gearRatio;

            // gearRatio now holds this packet's ratio. The inertia block below may replace p with
            // an older buffered sample, but the instant engine RPM keeps using this current ratio.
            if (dynoType == "BrakeDynoWLoadCell")
            {
                CalculateBrakePower(s, ref p);
            }

            // Inertia dyno
            if ((dynoType == "InertiaDyno") || (Properties.Settings.Default.compensateForBrakeMOI == true))
            {
                // For an inertia dyno, drum acceleration is the only source of torque. With
                // compensateForBrakeMOI on a load cell dyno, it is added on top of the load cell
                // torque.
                if (dynoType == "InertiaDyno")
                {
                    p.wheelTorque1 = 0;
                    p.wheelHP1 = 0;
                    p.wheelTorque2 = 0;
                    p.wheelHP2 = 0;
                }

                //blank out all readings after idle cycle begins
                if (dynoRPM == 0 && dynoRPM2 == 0)
                {
                    // Both rollers stopped means the run is over, so both buffers are emptied and
                    // the next run starts with a fresh window.
                    inertiaDataSet.RemoveRange(0, inertiaDataSet.Count);
                    gearRatioDataSet.RemoveRange(0, gearRatioDataSet.Count);
                }
                else
                {
                    inertiaDataSet.Add(s);
                    gearRatioDataSet.Add(p.gearRatio);

                    // The loop runs once each time the buffer reaches 41 samples. Until then p
                    // stays the current sample with no inertia torque. After that, each dispatched
                    // sample is the one 20 positions back, and RemoveAt(0) brings the buffer back
                    // to 40.
                    while (inertiaDataSet.Count > inertiaBufferLength)
                    {
                        // With a buffer of 41 (indices 0–40), mid is 20. The sample there is
                        // reprocessed from its raw data, so its speeds, gear ratio and load cell
                        // torque all line up with the acceleration measured around it.
                        int mid = (int)inertiaBufferLength / 2;

                        // Evaluate the sample in the middle of the buffer
                        p = ProcessSensorReadings(inertiaDataSet[mid]);
                        p.gearRatio = gearRatioDataSet[mid];
                        if (inertiaDataSet[mid].dynoPulseT == 0)
                            p.roller1RPM = 0;
                        else
                            p.roller1RPM = 60 / inertiaDataSet[mid].dynoPulseT;
                        if (inertiaDataSet[mid].dynoPulseT2 == 0)
                            p.roller2RPM = 0;
                        else
                            p.roller2RPM = 60 / inertiaDataSet[mid].dynoPulseT2;

                        if (Properties.Settings.Default.rpm1Function == "Load cell1+2 RPM")
                            p.roller2RPM = p.roller1RPM;
                        else if (Properties.Settings.Default.rpm2Function == "Load cell1+2 RPM")
                            p.roller1RPM = p.roller2RPM;

                        if (dynoType == "BrakeDynoWLoadCell" && Properties.Settings.Default.compensateForBrakeMOI == true)
                            CalculateBrakePower(inertiaDataSet[mid], ref p);

                        int firstWindowMid = mid;
                        int secondWindowMid = mid;

                        double drumOmega = 0;       // Rad/s
                        double drumOmega2 = 0;       // Rad/s
                        double avgDrumOmega = 0;
                        double avgDrumOmega2 = 0;

                        double deltaT = 0;
                        double deltaT2 = 0;

                        double inertiaTorque = 0;
                        double inertiaTorque2 = 0;
                        double truePulseT1;
                        double truePulseT2;

                        // With a cut-off of 20, the time span runs over indices 11–30 and the two
                        // period windows are centred at 10 and 30 (index = 10). The first window
                        // covers 1–20 and the second 21–40, each 20 samples long.
                        int removeStartPoint = mid - (int)inertiaCutOffBegin / 2;
                        int removeEndPoint = mid + (int)inertiaCutOffBegin / 2;

                        int index = (int)((inertiaBufferLength - inertiaCutOffBegin) / 2);
                        firstWindowMid = mid - index;
                        secondWindowMid = mid + index;


                        // Summing the packet time spans gives the time between the centres of the
                        // two windows. That is the dt used for the acceleration.
                        for (int cnt = removeStartPoint + 1; cnt <= removeEndPoint; cnt++)
                        {
                            deltaT += inertiaDataSet[cnt].sampleT;
                            deltaT2 += inertiaDataSet[cnt].sampleT2;
                        }

                        truePulseT1 = 0;                                                                            //Roller RPM calcs
                        truePulseT2 = 0;
                        for (int cnt = firstWindowMid - index + 1; cnt <= firstWindowMid + index; cnt++)
                        {
                            truePulseT1 += inertiaDataSet[cnt].dynoPulseT;
                            truePulseT2 += inertiaDataSet[cnt].dynoPulseT2;
                        }
                        // Dividing by 20 gives the mean revolution period of the window. Angular
                        // speed is 2π divided by that period, so 0.04 s gives about 157 rad/s.
                        truePulseT1 /= inertiaCutOffBegin;
                        truePulseT2 /= inertiaCutOffBegin;
                        drumOmega = 2 * Math.PI / truePulseT1;
                        drumOmega2 = 2 * Math.PI / truePulseT2;


                        truePulseT1 = 0;
                        truePulseT2 = 0;
                        for (int cnt = secondWindowMid - index + 1; cnt <= secondWindowMid + index; cnt++)
                        {
                            truePulseT1 += inertiaDataSet[cnt].dynoPulseT;
                            truePulseT2 += inertiaDataSet[cnt].dynoPulseT2;
                        }

                        truePulseT1 /= inertiaCutOffBegin;
                        truePulseT2 /= inertiaCutOffBegin;

                        avgDrumOmega = 2 * Math.PI / truePulseT1;
                        avgDrumOmega2 = 2 * Math.PI / truePulseT2;

                        // The change in angular speed between the earlier and later window over
                        // deltaT. A negative value, meaning the drum is slowing, lowers torque.
                        dOmegaDt = (avgDrumOmega - drumOmega) / deltaT;         //euler approx
                        dOmegaDt2 = (avgDrumOmega2 - drumOmega2) / deltaT2;         //euler approx

                        inertiaTorque = dOmegaDt * drumInertia * horsePowerCorrectionFactor;
                        // A window whose mean period is 0 gives an infinite or NaN speed. The
                        // torque is then treated as 0 so that it does not spread into the
                        // averages.
                        if (double.IsNaN(inertiaTorque) || double.IsInfinity(inertiaTorque)) inertiaTorque = 0;

                        inertiaTorque2 = dOmegaDt2 * drumInertia * horsePowerCorrectionFactor;
                        if (double.IsNaN(inertiaTorque2) || double.IsInfinity(inertiaTorque2)) inertiaTorque2 = 0;

                        // With one shared speed line, both rollers get the inertia torque from
                        // that line.
                        if (Properties.Settings.Default.rpm1Function == "Load cell1+2 RPM") { inertiaTorque2 = inertiaTorque; }
                        if (Properties.Settings.Default.rpm2Function == "Load cell1+2 RPM") { inertiaTorque = inertiaTorque2; }
                        // Calc HP1 and Torque 1
                        p.wheelTorque1 = p.wheelTorque1 + inertiaTorque;
                        // Inertia power uses the same divisor as CalculateBrakePower and the
                        // roller RPM of the mid sample.
                        p.wheelHP1 = p.wheelHP1 + ((inertiaTorque * p.roller1RPM) / 7120.90898);
                        // Calc HP2 and Torque 2
                        p.wheelTorque2 = p.wheelTorque2 + inertiaTorque2;
                        p.wheelHP2 = p.wheelHP2 + ((inertiaTorque2 * p.roller2RPM) / 7120.90898);

                        inertiaDataSet.RemoveAt(0);             //remove front stack
                        gearRatioDataSet.RemoveAt(0);
                    }
                }
            }

            // Calculate engine RPM
            p.instantRoller1RPM = dynoRPM;
            // The instant values are always the current packet's speeds, even when p holds a
            // buffered sample.
            p.instantRoller2RPM = dynoRPM2;
            if (SensorAndBrakeConfig.NumberOfRPMSensors() == 2)
            {
                // With two RPM sensors, engine RPM is the mean roller speed times the gear ratio.
                // For example, 1500 and 1510 at a ratio of 4 give 6020. Torque is divided by the
                // ratio, and power is not, since power is the same on both sides of the ratio.
                p.engineRPM = (p.gearRatio * (p.roller1RPM + p.roller2RPM)) / 2;

                p.instantEngineRPM = gearRatio * (p.instantRoller1RPM + p.instantRoller2RPM) / 2;

                p.wheelHP = (p.wheelHP1 + p.wheelHP2);
                p.wheelTorque = (p.wheelTorque1 + p.wheelTorque2) / p.gearRatio;
            }
            else     // If the engine RPM is not assigned to a roller speed
            {
                // An input set to "Engine RPM" supplies the instant engine RPM directly. Otherwise
                // the mapped roller's instant speed times the ratio is used.
                p.instantEngineRPM = 0;
                if (Properties.Settings.Default.rpm1Function == "Engine RPM") { p.instantEngineRPM = dynoRPM; }
                else if (Properties.Settings.Default.rpm2Function == "Engine RPM") { p.instantEngineRPM = dynoRPM2; }

                if (Properties.Settings.Default.rpm1Function == "Load cell1+2 RPM")
                {
                    p.engineRPM = (p.gearRatio * p.roller1RPM);
                    p.wheelHP = (p.wheelHP1 + p.wheelHP2);
                    p.wheelTorque = (p.wheelTorque1 + p.wheelTorque2) / p.gearRatio;
                    if (p.instantEngineRPM == 0) { p.instantEngineRPM = p.instantRoller1RPM * p.gearRatio; }
                }
                else if (Properties.Settings.Default.rpm2Function == "Load cell1+2 RPM")
                {
                    p.engineRPM = (p.gearRatio * p.roller2RPM);
                    p.wheelHP = (p.wheelHP1 + p.wheelHP2);
                    p.wheelTorque = (p.wheelTorque1 + p.wheelTorque2) / p.gearRatio;
                    if (p.instantEngineRPM == 0) { p.instantEngineRPM = p.instantRoller2RPM * p.gearRatio; }
                }
                else
                {
                    if (Properties.Settings.Default.rpm1Function == "Load cell1 RPM")
                    {
                        p.engineRPM = (p.gearRatio * p.roller1RPM);
                        p.wheelHP = p.wheelHP1;
                        p.wheelTorque = p.wheelTorque1 / p.gearRatio;
                        if (p.instantEngineRPM == 0) { p.instantEngineRPM = p.instantRoller1RPM * p.gearRatio; }
                    }
                    if (Properties.Settings.Default.rpm2Function == "Load cell2 RPM")
                    {
                        p.engineRPM = (p.gearRatio * p.roller2RPM);
                        p.wheelHP = p.wheelHP2;
                        p.wheelTorque = p.wheelTorque2 / p.gearRatio;
                        if (p.instantEngineRPM == 0) { p.instantEngineRPM = p.instantRoller2RPM * p.gearRatio; }
                    }
                }
            }

            // Every processed packet is dispatched, including packets before the inertia buffer
            // fills.
            PostProcessAndDispatchSample(p);
            return;
        }

        // The deltaT is the 2 rising edge of the tacho dyno tooth.
        public void serialPortParse(string s)
        {
            // Called for each complete line. Any parse error, such as a non-numeric field, shows a
            // MessageBox from the serial worker thread, and that line is skipped.
            double pulsesPerDynoRev = Properties.Settings.Default.pulsesPerDynoRev;
            double pulsesPerDynoRev2 = Properties.Settings.Default.pulsesPerDynoRev2;     //added to be able to use a second rev sensor
            string[] str = { "" };
            string dynoType = Properties.Settings.Default.dynoType;

            try
            {
                //Parse dyno data
                str = s.Split(':');

                // A two-field line goes only to encryptedCode. It has no field count in the list
                // below, so it is not treated as data.
                if (str.Length == 2)
                {
                    encryptedCode[0] = UInt32.Parse(str[0]);
                    encryptedCode[1] = UInt32.Parse(str[1]);
                }

                if ((str.Length == 8)
                    || (str.Length == 10)
                    || (str.Length == 11)
                    || (str.Length == 12)
                    || (str.Length == 15)
                    || (str.Length == 16)
                    )
                {
                    firmwareVersion = str[0];

                    // The '.' in the pattern matches any character, so a version text such as
                    // "V1.17" yields "1.17", which parses as 1.17. No match gives 0.
                    Match match = Regex.Match(firmwareVersion, @"[0-9].[0-9]*");

                    if (match.Success)
                    {
                        firmwareVersionNumber = float.Parse(match.Value, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        firmwareVersionNumber = 0;
                    }

                    sensorsAttached = UInt16.Parse(str[1]);
                    bme280Attached = ((sensorsAttached & 0x10) != 0);
                    SensorAndBrakeConfig.SetBme280Attached(bme280Attached);

                    polledRawDynoSample.numberOfDynoPulses = UInt16.Parse(str[3]);

                    // UInt32.MaxValue means no pulse was seen, and is turned into a period of 0.
                    UInt32 dynoPulseT = UInt32.Parse(str[2]);
                    if (dynoPulseT == UInt32.MaxValue)
                        polledRawDynoSample.dynoPulseT = 0;
                    else
                    {
                        if (firmwareVersionNumber >= 1.08)
                        {
                            // For firmware 1.08 and later, the raw count is scaled by 125/3 to
                            // nanoseconds. For example, 240000 gives 10,000,000 ns, which is 0.01
                            // s per pulse, or 0.04 s per revolution with 4 pulses per revolution.
                            polledRawDynoSample.dynoPulseT = double.Parse(str[2]) * 125.0 / 3.0 / 1e9 * pulsesPerDynoRev;       // nS based counter 
                        }
                        else
                        {
                            polledRawDynoSample.dynoPulseT = double.Parse(str[2]) / 1e9 * pulsesPerDynoRev;       // nS based counter 
                            // Older firmware reports divided pulse counts, so the count is
                            // multiplied back by toothDivider. The result is cast to 16 bits.
                            polledRawDynoSample.numberOfDynoPulses = (ushort)(polledRawDynoSample.numberOfDynoPulses * toothDivider);
                        }
                    }

                    polledRawDynoSample.loadCell = Int16.Parse(str[4]);

                    polledRawDynoSample.aux1 = Int32.Parse(str[5]);

                    polledRawDynoSample.EGT = Int32.Parse(str[6]);

                    // Firmware "1.01" and "1.02" send whole degrees. Later firmware sends tenths,
                    // so 235 reads as 23.5.
                    if (firmwareVersion == "1.01" || firmwareVersion == "1.02")
                    {
                        ambientTemperature = Int16.Parse(str[7]);              //degC
                    }
                    else
                    {
                        ambientTemperature = Int16.Parse(str[7]) / 10.0;
                    }

                    if (str.Length >= 10)
                    {
                        // Humidity is the raw value / 1000 and pressure the raw value / 100. For
                        // example, 45500 gives 45.5 and 101325 gives 1013.25 hPa. Shorter lines
                        // reset both to 0.
                        ambientHumidity = UInt32.Parse(str[8]) / 1000.0;
                        ambientPressure = UInt32.Parse(str[9]) / 100.0;     //hPa
                    }
                    else
                    {
                        ambientHumidity = 0;
                        ambientPressure = 0;
                    }

                    polledRawDynoSample.aux2 = 0;
                    polledRawDynoSample.aux3 = 0;
                    if (str.Length >= 11)
                    {
                        polledRawDynoSample.aux2 = Int32.Parse(str[10]);
                    }
                    if (str.Length >= 12)
                    {
                        polledRawDynoSample.aux3 = Int32.Parse(str[11]);
                    }

                    // RPM line #2 instant and cumulative and load cell #2 
                    if (str.Length >= 15)
                    {
                        dynoPulseT = UInt32.Parse(str[12]);
                        if (dynoPulseT == UInt32.MaxValue)
                            polledRawDynoSample.dynoPulseT2 = 0;
                        else
                            polledRawDynoSample.dynoPulseT2 = double.Parse(str[12]) * 125.0 / 3.0 / 1e9 * pulsesPerDynoRev2;       // nS based counter 

                        polledRawDynoSample.numberOfDynoPulses2 = UInt16.Parse(str[13]);
                        polledRawDynoSample.loadCell2 = Int16.Parse(str[14]);
                    }

                    // Spike filtering has to run before sampleT is derived, so that a replaced
                    // period also sets the packet's time span.
                    RemoveSpikes(ref polledRawDynoSample.dynoPulseT, ref lastKnownGoodT1, ref RPMReadings, ref polledRawDynoSample.numberOfDynoPulses, ref RPM1SpikeDetected);
                    RemoveSpikes(ref polledRawDynoSample.dynoPulseT2, ref lastKnownGoodT2, ref RPMReadings2, ref polledRawDynoSample.numberOfDynoPulses2, ref RPM2SpikeDetected);

                    // Per-pulse period times pulses in this packet. For example, 0.04 s / 4 × 3
                    // pulses gives 0.03 s.
                    polledRawDynoSample.sampleT = (polledRawDynoSample.dynoPulseT / pulsesPerDynoRev) * (polledRawDynoSample.numberOfDynoPulses);
                    polledRawDynoSample.sampleT2 = (polledRawDynoSample.dynoPulseT2 / pulsesPerDynoRev2) * (polledRawDynoSample.numberOfDynoPulses2);

                    if (str.Length >= 16) { manualBrakeControl = UInt16.Parse(str[15]); }

                    // Load cell moving average
                    loadCellReadings.Add(polledRawDynoSample.loadCell);      

                    // Each load cell keeps its own 25-reading moving average.
                    while (loadCellReadings.Count > 25)
                    {
                        loadCellReadings.RemoveAt(0);
                    }
                    averageLoadCellReading = loadCellReadings.Average(x => x);

                    loadCellReadings2.Add(polledRawDynoSample.loadCell2);

                    while (loadCellReadings2.Count > 25)
                    {
                        loadCellReadings2.RemoveAt(0);
                    }
                    averageLoadCellReading2 = loadCellReadings2.Average(x => x);


                    // An inertia dyno skips packets that carry no new pulse (a repeat of the last
                    // period), so that its acceleration windows hold only fresh periods.
                    if ((dynoType != "InertiaDyno") || (polledRawDynoSample.numberOfDynoPulses > 0) || (polledRawDynoSample.dynoPulseT == 0))
                    { ProcessSample(polledRawDynoSample); }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString() + " Exception caught.", "Error", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Works on one RPM line through ref arguments: the period is changed in place and the
        /// filter state lives in the caller's fields. Worked example with a window of 0.2: a
        /// reference of 0.04 allows ±0.008, so 0.06 is a spike and is replaced by 0.04.
        /// </summary>
        private void RemoveSpikes(ref double dynoPulseT, ref double lastKnownGoodT, ref List<double> RPMReadings, ref UInt16 numberOfDynoPulses, ref bool spikeDetected)
        {
            RPMCutoffWindow = Properties.Settings.Default.RPMSpikeThreshold;
            // With no reference yet, or with the roller stopped, the current period becomes the
            // reference, so a start from rest or a stop is never flagged as a spike.
            if (lastKnownGoodT == 0 || dynoPulseT == 0)
            {
                lastKnownGoodT = dynoPulseT;
            }
                if (spikeDetected == false)
                {                       //If a spike is not being filtered out currently...
                    if (Math.Abs(dynoPulseT - (lastKnownGoodT)) > ((lastKnownGoodT * RPMCutoffWindow)))
                    {                   //if a spike is detected...
                        spikeDetected = true;
                    dynoPulseT = lastKnownGoodT;
                    // The stored value is the replacement, so the candidate list starts with the
                    // last good period.
                    RPMReadings.Add(dynoPulseT);
                    }
                    else
                    {                       //if there is no spikes detected, update lastKnownGoodT to use for later if a spike is detected.
                        lastKnownGoodT = dynoPulseT;
                    }
                }
            //If a spike has been detected...
                else
                {
                    // A reading back within the window of the old reference ends the filtering at
                    // once.
                    if (Math.Abs((dynoPulseT - lastKnownGoodT)) < (lastKnownGoodT * RPMCutoffWindow))   // the dyno rotates back to normal speed and you can stop filtering out data.
                {      //otherwise continue to stop the spike with lastKnownGoodT.
                        spikeDetected = false;
                        lastKnownGoodT = dynoPulseT;
                        RPMReadings.Clear();
                    }
                    else
                    {
                        double currentPulseT = dynoPulseT;
                        dynoPulseT = lastKnownGoodT;       //generate a false speed based on last known good RPM until proper dynoPulseT value can be recorded back into main system
                        // The filter is released after 3 consecutive consistent samples
                        if (numberOfDynoPulses > 0)
                        {
                            RPMReadings.Add(currentPulseT);
                            if (RPMReadings.Count >= 3)
                            {
                                if (Math.Abs(RPMReadings[1] - RPMReadings[0]) < RPMReadings[1]*RPMCutoffWindow && Math.Abs(RPMReadings[2] - RPMReadings[1]) < RPMReadings[1]*RPMCutoffWindow)
                                {
                                    spikeDetected = false;
                                    dynoPulseT = currentPulseT;
                                    lastKnownGoodT = currentPulseT;
                                    RPMReadings.Clear();
                                }
                                else
                                {
                                    RPMReadings.RemoveAt(0);
                                }
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Raised by SerialPort on a worker thread, so parsing, logging and OnDynoDataReceived all
        /// run there. A failed read counts as empty text.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            String dataString;
            string[] val = { "" };

            try
            {
                dataString = serialPort1.ReadExisting();
            }
            catch
            {
                dataString = "";
            }
            // Text with no newline is only buffered. Parsing, initialization and rate updates wait
            // for a complete line.
            if (!dataString.Contains('\n'))
            {
                dataStringPart1 += dataString;
                return;
            }

            // For example, a saved "12:3" plus "4:5\n6:" parses "12:34:5" and keeps "6:" for the
            // next read.
            dataString = dataStringPart1 + dataString;
            val = dataString.Split('\n');

            // Skips the last split element: the text after the final newline is kept below for the
            // next read.
            for (int i = 0; i < val.Length - 1; i++)
            {
                if (processSerialPort == true)
                {
                    serialPortParse(val[i]);
                }

                if (logToFile == true)
                {
                    logWriter.WriteLine(val[i]);
                }
            }

            // Initialization waits until the first lines have been parsed, and so until
            // firmwareVersionNumber and sensorsAttached are known.
            if (!brakeAndSensorsInitialized)
            {
                initBrakeAndSensors();
                brakeAndSensorsInitialized = true;
            }
            // The count is at least 1 here, because the text held a newline.
            CalculateDataSetFrequency(val.Length - 1);
            dataStringPart1 = val[val.Length - 1];
        }

        public void DebugWriteLine(string s)
        {
            debugWriter?.WriteLine(s);
        }

        /// <summary>
        /// Divides the time since the previous batch by its number of lines, then averages over the
        /// last 25 batches. For example, 50 ms for 2 lines gives 25 ms per line, or 40 Hz.
        /// </summary>
        private void CalculateDataSetFrequency(int numOfDataSetsSinceLastTime)
        {
            double period;
            TimeSpan ts;
            DateTime timestamp = DateTime.Now;
            ts = timestamp - previousTimeStamp;
            ts = TimeSpan.FromTicks(ts.Ticks / numOfDataSetsSinceLastTime);
            dataPeriodList.Add(ts.TotalSeconds);

            while (dataPeriodList.Count > 25)
            {
                dataPeriodList.RemoveAt(0);
            }

            period = dataPeriodList.Average();
            dataSetFrequency = 1 / period;
            dataSetUpdated = true;
            previousTimeStamp = timestamp;
        }

        /// <summary>
        /// Runs every 100 ms on the UI thread. It reports the measured rate only if new data
        /// arrived since the last tick, and otherwise reports 0.
        /// </summary>
        private void UpdateDataSetFrequency_Tick(object sender, EventArgs e)
        {
            if (writePause > 0)
            {
                writePause -= 1;
            }

            if (dataSetUpdated == true)
            {
                dataSetUpdateFrequency = dataSetFrequency;
                dataSetUpdated = false;
            }
            else
            {
                dataSetUpdateFrequency = 0;
            }
        }

        /// <summary>
        /// Finds the board through WMI by matching its USB identifier in the device path. It
        /// returns the COM name, or the text "Invalid", which comPortSetup checks for.
        /// </summary>
        internal class ComPortSearcher
        {
            private string comPortName;

            public string FindIxvaTorSerialPort()
            {
                // Only devices with ConfigManagerErrorCode 0, meaning no reported device error,
                // are listed. Exceptions from connecting or querying are not caught here.
                ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
                ManagementScope connectionScope = ProcessConnection.ConnectionScope(Environment.MachineName, options, @"\root\CIMV2");
                ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(connectionScope, objectQuery))
                {
                    string usbString = null;

                    foreach (ManagementObject item in searcher.Get())
                    {
                        if (item != null)
                        {
                            object captionObj = item["Caption"];
                            if (captionObj != null)
                            {
                                // The first device whose path holds the identifier and whose
                                // caption holds "(COM" is used.
                                usbString = item.Path.ToString();
                                // A matching device with no "(COM" in its caption, such as the
                                // board's USB parent, is passed over.
                                if (usbString.Contains("VID_04B4&PID_1234") && captionObj.ToString().Contains("(COM"))
                                {
                                    usbString = captionObj.ToString();
                                    // The text from the last "(COM" is taken and the brackets
                                    // removed. For example, "USB Serial Device (COM5)" gives
                                    // "COM5".
                                    comPortName = usbString.Substring(usbString.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);

                                    return comPortName;
                                }
                            }
                        }
                    }
                }
                return ("Invalid");
            }

            class ProcessConnection
            {
                /// <summary>
                /// Uses the caller's identity with privileges enabled for the WMI connection.
                /// </summary>
                public static ConnectionOptions ProcessConnectionOptions()
                {
                    ConnectionOptions options = new ConnectionOptions
                    {
                        Impersonation = ImpersonationLevel.Impersonate,
                        Authentication = AuthenticationLevel.Default,
                        EnablePrivileges = true
                    };

                    return options;
                }

                public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
                {
                    ManagementScope connectScope = new ManagementScope();
                    // Builds a path such as \\MACHINE\root\CIMV2 and connects right away, so
                    // connection errors surface here and not at the first query.
                    connectScope.Path = new ManagementPath(@"\\" + machineName + path);
                    connectScope.Options = options;
                    connectScope.Connect();
                    return connectScope;
                }
            }
        }

    }
}
