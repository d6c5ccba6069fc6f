/*
 * Runs a mission as a state machine that waits for console commands, moves to a pressure setpoint
 * taken from depthTable, holds there for a dwell time, returns to setpoint 0.0 and can upload
 * logged data. Main's loop keeps the current phase in the static MissionState. The Initialize
 * phase opens the pressure, Elmo and console serial ports before any later phase uses them.
 * GotoDepth blocks the main thread while a timer thread reads DGHPressure once a second and passes
 * each sample through a shared static and an AutoResetEvent; each sample yields a jog velocity
 * sent through Elmo. EngrLog keeps event and data lines in memory, mirrors them to debug output,
 * and the UP command sends the data lines back over the console port.
 */
using System;
using System.Collections;
using System.Threading;
using System.Text;
using System.IO.Ports;
using Microsoft.SPOT;

namespace MFConsoleApplication1
{
    public class Program
    {
        /// <summary>
        /// GotoDepth sets this just before it returns success, and Main's GotoBottom and
        /// GotoSurface phases wait on it; an AutoResetEvent stays signaled until a wait consumes
        /// it, so that wait returns at once after a successful GotoDepth.
        /// </summary>
        public static AutoResetEvent wakeStateMachineEvent = new AutoResetEvent(false);

        /// <summary>
        /// Fixed mission settings read by Main. The port names go to the init calls, and the minute
        /// values are turned into milliseconds where they are used, so 10 minutes becomes 600000
        /// ms.
        /// </summary>
        public struct ConfigFile
        {
            public static string DGHPressurePortName = "COM3";
            public static string ElmoPortName = "COM2";
            public static string ConsolePortName = "COM1";
            /// <summary>
            /// Indexed by MissionState.profileNum, which Main sets to 0 and nothing in this file
            /// changes, so each descent uses the setpoint 5.0.
            /// </summary>
            public static double[] depthTable = new double[] { 5.0, 0.0 };
            public static int preMissionDelayMinutes = 1;
            public static int dwellAtDepthMinutes = 3;
            public static int descendTimeoutMinutes = 10;
            public static int ascendTimeoutMinutes = 10;
        }

        /// <summary>
        /// Phases run in declaration order from Initialize to Surface. From Surface, BG loops back
        /// to GotoBottom, and EX from PreMissionDelay or Surface leads to Exit.
        /// </summary>
        public enum MissionPhase
        {
            Initialize,
            PreDeployment,
            PreMissionDelay,
            GotoBottom,
            DwellOnBottom,
            GotoSurface,
            Surface,
            Exit
        }

        /// <summary>
        /// Shared static state of the state machine; Main's loop runs while runMission is true, and
        /// only the Exit phase clears it.
        /// </summary>
        public struct MissionState
        {
            public static bool runMission;
            public static MissionPhase missionPhase;
            public static int profileNum;
            public static int errorCode;
        }
        /// <summary>
        /// The millisecond count is appended without padding, so 7 ms past a whole second gives the
        /// suffix ".7", not ".007". Every log line in this program starts with this stamp.
        /// </summary>
        public static string DateTimeNowMilliSec()
        {
            DateTime thisTime = DateTime.Now;
            string timeString = thisTime.ToString() + "." + thisTime.Millisecond.ToString();
            return timeString;
        }

        /// <summary>
        /// Each pass of the loop runs one phase and may set the next. A phase that leaves
        /// missionPhase unchanged, after a timeout or an invalid command, runs again on the next
        /// pass.
        /// </summary>
        public static void Main()
        {
            Debug.Print("\r\nStarting Program ...\r\n");

            Program.MissionState.missionPhase = Program.MissionPhase.Initialize;
            Program.MissionState.runMission = true;
            Program.MissionState.profileNum = 0;

            while (Program.MissionState.runMission)
            {
                string cmdString;
                bool gotEvent;

                switch (Program.MissionState.missionPhase)
                {
                    case Program.MissionPhase.Initialize:
                        {
                            EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Starting Initialize Phase");
                            // The ports are opened in this order before any later phase reads
                            // pressure, drives the motor or reads a command; initElmo also writes
                            // its start-up command sequence to the motor.
                            DGHPressure.initDGHPressure(Program.ConfigFile.DGHPressurePortName);
                            Elmo.initElmo(Program.ConfigFile.ElmoPortName);
                            Console.initConsole(Program.ConfigFile.ConsolePortName);
                            Program.MissionState.missionPhase = Program.MissionPhase.PreDeployment;
                            break;
                        }
                    case Program.MissionPhase.PreDeployment:
                        {
                            EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Starting PreDeployment Phase");
                            Program.MissionState.missionPhase = Program.MissionPhase.PreMissionDelay;
                            break;
                        }
                    case Program.MissionPhase.PreMissionDelay:
                        {
                            EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Starting PreMissionDelay Phase");
                            // readCommand blocks for up to 10 minutes. On timeout it returns
                            // "ERROR = 0", which falls to the default branch, so the phase repeats
                            // and the prompt is sent again.
                            cmdString = Console.readCommand();
                            switch (cmdString)
                            {
                                case "BG":
                                    {
                                        Program.MissionState.missionPhase = Program.MissionPhase.GotoBottom;
                                        // The phase is set before the sleep, so once
                                        // preMissionDelayMinutes has passed (1 minute, 60000 ms),
                                        // the next pass starts the descent.
                                        System.Threading.Thread.Sleep(Program.ConfigFile.preMissionDelayMinutes * 60 * 1000);
                                        break;
                                    }
                                case "EX":
                                    {
                                        Program.MissionState.missionPhase = Program.MissionPhase.Exit;
                                        break;
                                    }
                                default:
                                    {
                                        Console.InvalidCommandReceived("Only BG and EX commands are valid at this point\r\n");
                                        break;
                                    }
                            }
                            break;
                        }
                    case Program.MissionPhase.GotoBottom:
                        {
                            EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Starting Descend Phase");
                            // GotoDepth runs on this thread. It returns 0 only once the pressure
                            // lies within 0.5 of the setpoint, and -1 when a pressure sample times
                            // out.
                            Program.MissionState.errorCode = BuoyancyControl.GotoDepth(ConfigFile.depthTable[Program.MissionState.profileNum]);
                            // After a success, the event is already set and this wait returns at
                            // once. After -1 nothing sets it, so this waits the full 600000 ms,
                            // logs the timeout and leaves the phase unchanged, and GotoDepth is
                            // called again on the next pass.
                            gotEvent = Program.wakeStateMachineEvent.WaitOne(Program.ConfigFile.descendTimeoutMinutes * 60 * 1000, false);
                            if (gotEvent)
                            {
                                EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Returned from GotoBottom GotoDepth");
                                Program.MissionState.missionPhase = Program.MissionPhase.DwellOnBottom;
                            }
                            else
                            {
                                EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Timed out waiting for GotoBottom GotoDepth");
                            }
                            break;
                        }
                    case Program.MissionPhase.DwellOnBottom:
                        {
                            EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Starting Dwell At Depth Phase");
                            // Holds the main thread for 180000 ms. The motor keeps the last
                            // command GotoDepth sent, a zero jog velocity.
                            System.Threading.Thread.Sleep(Program.ConfigFile.dwellAtDepthMinutes * 60 * 1000);
                            Program.MissionState.missionPhase = Program.MissionPhase.GotoSurface;
                            break;
                        }
                    case Program.MissionPhase.GotoSurface:
                        {
                            EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Starting Ascend Phase");
                            // Setpoint 0.0 goes through the same loop as the descent and ends once
                            // the pressure lies strictly between -0.5 and 0.5.
                            Program.MissionState.errorCode = BuoyancyControl.GotoDepth(0.0);
                            // Same handshake as the descent, with ascendTimeoutMinutes giving a
                            // 600000 ms wait.
                            gotEvent = Program.wakeStateMachineEvent.WaitOne(Program.ConfigFile.ascendTimeoutMinutes * 60 * 1000, false);
                            if (gotEvent)
                            {
                                EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Returned from GotoBottom GotoDepth");
                                Program.MissionState.missionPhase = Program.MissionPhase.Surface;
                            }
                            else
                            {
                                EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Timed out waiting for GotoBottom GotoDepth");
                            }
                            break;
                        }
                    case Program.MissionPhase.Surface:
                        {
                            EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Starting Surface Interval Phase");
                            // Surface keeps prompting until BG or EX. UP sends the data log and
                            // re-enters Surface, so several uploads can follow one another.
                            cmdString = Console.readCommand();
                            switch (cmdString)
                            {
                                case "BG":
                                    {
                                        Program.MissionState.missionPhase = Program.MissionPhase.GotoBottom;
                                        // A new descent waits the same pre-mission delay;
                                        // profileNum is not advanced, so it repeats the same
                                        // setpoint.
                                        System.Threading.Thread.Sleep(Program.ConfigFile.preMissionDelayMinutes * 60 * 1000);
                                        break;
                                    }
                                case "UP":
                                    {
                                        // uploadData sends every stored data line and does not
                                        // clear the log, so each later upload repeats the earlier
                                        // rows.
                                        EngrLog.uploadData();
                                        Program.MissionState.missionPhase = Program.MissionPhase.Surface;
                                        break;
                                    }
                                case "EX":
                                    {
                                        Program.MissionState.missionPhase = Program.MissionPhase.Exit;
                                        break;
                                    }
                                default:
                                    {
                                        Console.InvalidCommandReceived("Only BG, UP and EX commands are valid at this point\r\n");
                                        break;
                                    }
                            }
                            break;
                        }
                    case Program.MissionPhase.Exit:
                        {
                            EngrLog.writeEvent(DateTimeNowMilliSec() + " ,Starting Exit Phase");
                            // Clearing runMission ends the while loop, so Main returns after this
                            // pass.
                            Program.MissionState.runMission = false;
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// Turns pressure samples into motor jog velocities. GotoDepth runs a filtered PID law on the
    /// samples that the timer callback posts into pressureDBar and signals through
    /// gotDGHPressureEvent.
    /// </summary>
    static class BuoyancyControl
    {
        /// <summary>
        /// Written by the timer thread and read by GotoDepth; NaN marks that no valid sample is
        /// held.
        /// </summary>
        static double pressureDBar = double.NaN;
        /// <summary>
        /// Serves both as the lock object in the callback and as the signal that pressureDBar holds
        /// a new sample.
        /// </summary>
        static AutoResetEvent gotDGHPressureEvent = new AutoResetEvent(false);

        /// <summary>
        /// Only K, p1 to p5 and the saturation limits uLow and uHigh are read by GotoDepth.
        /// </summary>
        struct DepthPIDParam
        {
            public const double K = 12.0;
            public const double Ti = 200.0;
            public const double Td = 120.0;
            public const double Tf = 2.0;
            public const double Tt = 1.0;
            public const double B = 1.0;
            public const double uLow = -3000.0;
            public const double uHigh = 3000.0;
            public const double h = 1.0;
            public const double den = 10.0;
            public const double p1 = 0.4;
            public const double p2 = 0.2;
            public const double p3 = 0.06;
            public const double p4 = 1440.0;
            public const double p5 = 1.0;
        }

        struct VelocityPIDParam
        {
            public const double K = 100.0;
            public const double Ti = 5000.0;
            public const double Td = 0.1;
            public const double Tf = 2.0;
            public const double Tt = 1.0;
            public const double B = 1.0;
            public const double uLow = -3000.0;
            public const double uHigh = 3000.0;
            public const double h = 1.0;
            public const double den = 10.0;
            public const double p1 = 0.4;
            public const double p2 = 0.2;
            public const double p3 = 0.02;
            public const double p4 = 10.0;
            public const double p5 = 1.0;
        }

        /// <summary>
        /// Returns 0 once the pressure lands in the band of 0.5 around depthSetPoint, or -1 if a
        /// sample fails to arrive within 2000 ms. The PID state starts at zero on every call, so
        /// nothing carries over between descents.
        /// </summary>
        public static int GotoDepth(double depthSetPoint)
        {
            bool returnDepth = false;
            bool pressureError = false;
            string dataLogString = "";
            double I = 0.0;
            double y1 = 0.0;
            double y2 = 0.0;
            double ySP = depthSetPoint;
            double v = 0.0;
            double u = 0.0;
            double uCPS = 0.0;
            System.DateTime lastTime = DateTime.Now;
            EngrLog.writeEvent(Program.DateTimeNowMilliSec() + " ,Starting DGH read pressure timer");
            // Due time 0 starts the first read at once. After that, one read starts every 1000 ms
            // on the timer thread until Dispose below.
            Timer readDGHPressureTimer = new Timer(DGHReadPressureTimerCallback, null, 0, 1000);
            while (!returnDepth && !pressureError)
            {
                // A timeout here ends the loop with an error. The wait covers one timer period
                // plus readPressure's own 1000 ms wait for the reply. The callback sets the event
                // even when readPressure returned NaN, so a NaN pressure still counts as a
                // received sample, but the PID step below skips it.
                pressureError = !gotDGHPressureEvent.WaitOne(2000, false);
                if (!pressureError)
                {
                    EngrLog.writeEvent(Program.DateTimeNowMilliSec() + " ,Buoyancy control got pressure from DGH" + pressureDBar.ToString());
                }
                else
                {
                    // NaN marks the sample invalid for the band check below.
                    pressureDBar = double.NaN;
                    pressureError = true;
                    EngrLog.writeEvent(Program.DateTimeNowMilliSec() + " ,Buoancy control GotoDepth timed out waiting for DGH Pressure");
                }
				if (!pressureError && !double.IsNaN(pressureDBar))
				{
					//line one
					y2 = DepthPIDParam.p1 * y2 + DepthPIDParam.p2 * (pressureDBar - y1);
					// y1 moves toward each sample by the smoothed step y2, so it lags the raw
					// pressure. Through the p4 term, a rising y1 lowers v by 1440 times its step.
					y1 = y1 + y2;
					//line two
					v = DepthPIDParam.K * (DepthPIDParam.p5 * ySP - y1) - DepthPIDParam.p4 * y2 + I;
					//line three (saturation)
					if (v < DepthPIDParam.uLow)
					{
						// v is clamped to the range -3000 to 3000, but v itself is kept so the
						// integral update can see how far the output was cut.
						u = DepthPIDParam.uLow;
					}
					else
					{
						if (v > DepthPIDParam.uHigh)
						{
							u = DepthPIDParam.uHigh;
						}
						else
						{
							u = v;
						}
					}
					//line four
					I = I + DepthPIDParam.p3 * (ySP - y1) + DepthPIDParam.p5 * (u - v);
                    uCPS = u * 8.333333333333334;
				}
            //Send Elmo 

            if (pressureDBar < depthSetPoint + 0.5 && pressureDBar > depthSetPoint - 0.5)
            {
                // For setpoint 5.0, a pressure between 4.5 and 5.5, ends excluded, lands here and
                // ends the loop after this step. A NaN pressure fails both comparisons and goes to
                // the else branch, which resends the last uCPS.
                returnDepth = true;
                Elmo.sendJV(0.0);
            }
            else
            {
                // Each step outside the band re-sends the jog velocity. Inside the band a zero
                // velocity stops the motor.
                Elmo.sendJV(uCPS);
            }

            // One data row is written per step, including steps with a NaN pressure; these rows
            // are what the UP command uploads.
            dataLogString = Program.DateTimeNowMilliSec() + "PID Press. (dBar): " +
                pressureDBar.ToString("F3") + ", y1: " + y1.ToString("F3") + ", y2: " + y2.ToString("F3") + ", v: " + v.ToString("F3") + ", u: " + u.ToString("F3") +
                ", uCPS: " + uCPS.ToString("F3") + ", I: " + I.ToString();
            EngrLog.writeData(dataLogString);
            }
            // Stops the periodic reads before returning, on both the success path and the error
            // path.
            readDGHPressureTimer.Dispose();

            if (pressureError)
            {
                return -1;
            }
            else
            {
                // Set before returning so that Main's following wait succeeds at once; the -1 path
                // leaves it unset, so that wait runs until its timeout.
                Program.wakeStateMachineEvent.Set();
                System.Threading.Thread.Sleep(1);
                return 0;
            }
        }

        public static void GotoVelocity(double velocity)
        {
        }

        /// <summary>
        /// Runs on the timer thread. readPressure can block up to 1000 ms, one timer period, which
        /// GotoDepth's 2000 ms wait for the sample covers. The lock keeps a callback that fires
        /// during a read from using the port until that read is done.
        /// </summary>
        static void DGHReadPressureTimerCallback(object state)
        {
            lock (gotDGHPressureEvent)
            {
                // readPressure blocks here for up to 1000 ms. The event is set only after
                // pressureDBar holds the new value, so GotoDepth never wakes to the old sample.
                pressureDBar = DGHPressure.readPressure();
                gotDGHPressureEvent.Set();
            }
        }
    }

    /// <summary>
    /// Reads a pressure sensor over a serial port: readPressure writes a read command and waits for
    /// a CR-terminated reply, which the DataReceived handler gathers byte by byte.
    /// </summary>
    static class DGHPressure
    {
        /// <summary>
        /// A carriage return ends a reply; DataReceived sets DGHReadEvent when it arrives.
        /// </summary>
        static char DGHTerminatingChar = (char)0x0D;
        static string DGHRxString = "";
        /// <summary>
        /// 38400 baud, 8 data bits, no parity, one stop bit; initSerialPort overwrites the port
        /// name before opening, so the configured name is the one used.
        /// </summary>
        static SerialPort DGHPort = new SerialPort("COM3", 38400, Parity.None, 8, StopBits.One);
        static AutoResetEvent DGHReadEvent = new AutoResetEvent(false);

        /// <summary>
        /// PortName must be set before Open. The buffers are emptied before the handlers are
        /// attached, so bytes queued earlier are never gathered into a reply.
        /// </summary>
        public static int initSerialPort(string PortName)
        {
            DGHPort.PortName = PortName;
            DGHPort.ReadTimeout = 1000;
            DGHPort.Open();
            DGHPort.DiscardInBuffer(); //flushes the receive buffer
            DGHPort.DiscardOutBuffer(); //flushes the transmit buffer
            DGHPort.DataReceived += new SerialDataReceivedEventHandler(DGHPort_DataReceived);
            DGHPort.ErrorReceived += new SerialErrorReceivedEventHandler(DGHPort_ErrorReceived);

            return 0;
        }

        public static int initDGHPressure(string PortName)
        {
            initSerialPort(PortName);
            return 0;
        }

        public static double readPressure()
        {
            byte[] txBuffer = new byte[0];
            string DGHCmdString = "$1RD\r";
            double thisPressure = double.NaN;

            EngrLog.writeEvent(Program.DateTimeNowMilliSec() + " ,Sending RD to DGH");

            // Drops what a late or short reply to an earlier read left, so that this read parses
            // its own reply.
            DGHRxString = "";
            DGHReadEvent.Reset();
            txBuffer = Encoding.UTF8.GetBytes(DGHCmdString);
            DGHPort.Write(txBuffer, 0, txBuffer.Length);

            EngrLog.writeEvent(Program.DateTimeNowMilliSec() + " ,Waiting for DGH RD");
            // A reply shorter than "*1" and 11 characters is taken as a missed one.
            if (DGHReadEvent.WaitOne(1000, false) && DGHRxString.Length >= 13)
            {
                DGHRxString = DGHRxString.Substring(2, 11);
                thisPressure = Convert.ToDouble(DGHRxString);
                // The buffer is emptied after the parse, and again before the next send.
                DGHRxString = "";
                // The parsed reading is offset by 4.0 and scaled by a fixed factor into the value
                // returned as pressure, so a reading of 4.0 returns 0.0.
                thisPressure = (thisPressure - 4.0) * 0.6463823273900633;
                EngrLog.writeEvent(Program.DateTimeNowMilliSec() + " ,DGH readPressure got pressure from DGH: " + thisPressure.ToString());
            }
            else
            {
                // NaN signals a missed or short reply. BuoyancyControl still receives it through
                // the callback event, and its PID step skips it.
                thisPressure = double.NaN;
                EngrLog.writeEvent(Program.DateTimeNowMilliSec() + " ,DGH RD timed out");
            }

            return thisPressure;
        }

        /// <summary>
        /// Runs on the serial event thread and may see a reply in several pieces, so it appends
        /// every byte and signals only on the terminating CR. Each byte becomes one char, so the
        /// reply is read as single-byte text.
        /// </summary>
        private static void DGHPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while (DGHPort.BytesToRead > 0)
            {
                char DGHRxChar = (char)DGHPort.ReadByte();
                Debug.Print(DGHRxChar.ToString());
                DGHRxString += DGHRxChar.ToString();
                if (DGHRxChar == DGHTerminatingChar) DGHReadEvent.Set();
            }
        }

        private static void DGHPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {

        }
    }

    /// <summary>
    /// Sends text commands to the motor over a serial port: initElmo sends the start-up sequence
    /// once, and sendJV sets a jog velocity on each GotoDepth step.
    /// </summary>
    public static class Elmo
        {
            const string ElmoStop = "ST;";
            const string ElmoMotorOn = "MO=1;";
            const string ElmoMotorOff = "MO=0;";
            const string ElmoJogVelocity = "JV=";
            const string ElmoBegin = "BG;";
            const string ElmoVelocityMode = "UM=2;";

            /// <summary>
            /// Collects every reply byte from the motor port, with no terminator check, so the text
            /// grows across commands.
            /// </summary>
            static string ElmoRxString = "";
            /// <summary>
            /// 19200 baud, 8 data bits, no parity, one stop bit; initSerialPort overwrites the port
            /// name before Open.
            /// </summary>
            static SerialPort ElmoPort = new SerialPort("COM2", 19200, Parity.None, 8, StopBits.One);

            public static int initSerialPort(string PortName)
            {
                ElmoPort.PortName = PortName;
                ElmoPort.ReadTimeout = 1000;
                ElmoPort.Open();
                ElmoPort.DiscardInBuffer(); //flushes the receive buffer
                ElmoPort.DiscardOutBuffer(); //flushes the transmit buffer
                ElmoPort.DataReceived += new SerialDataReceivedEventHandler(ElmoPort_DataReceived);
                ElmoPort.ErrorReceived += new SerialErrorReceivedEventHandler(ElmoPort_ErrorReceived);

                return 0;
            }

            public static bool sendJV(double jogVelocityCPS)
            {
                byte[] txBuffer = new byte[0];
                string ElmoCmdString = "0.0";
                // MO=1; enables the motor, which initElmo leaves off. F0 rounds to a whole number,
                // and BG; is appended so the new velocity takes effect. For example, 25000.4 sends
                // "MO=1;JV=25000;BG;".
                ElmoCmdString = ElmoMotorOn + ElmoJogVelocity + jogVelocityCPS.ToString("F0") + ";" + ElmoBegin;
                txBuffer = Encoding.UTF8.GetBytes(ElmoCmdString);
                ElmoPort.Write(txBuffer, 0, txBuffer.Length);
                return true;
            }

            /// <summary>
            /// Commands are written in order, with no reply checked. The sequence ends with the
            /// motor off, so the motor is left disabled after init. sendJV turns it on again
            /// before it sets a velocity and begins motion.
            /// </summary>
            public static int initElmo(string PortName)
            {
                // The port must be open before the command writes below, which go out back to back
                // with no delay between them.
                initSerialPort(PortName);

                //Stop motion
                byte[] txBuffer = new byte[0];
                txBuffer = Encoding.UTF8.GetBytes(ElmoStop);
                ElmoPort.Write(txBuffer, 0, txBuffer.Length);

                //Motor off
                txBuffer = Encoding.UTF8.GetBytes(ElmoMotorOff);
                ElmoPort.Write(txBuffer, 0, txBuffer.Length);

                //Velocity mode
                txBuffer = Encoding.UTF8.GetBytes(ElmoVelocityMode);
                ElmoPort.Write(txBuffer, 0, txBuffer.Length);

                //Jog command, zero for now
                txBuffer = Encoding.UTF8.GetBytes("JV=0;");
                ElmoPort.Write(txBuffer, 0, txBuffer.Length);

                //Motor on
                txBuffer = Encoding.UTF8.GetBytes(ElmoMotorOn);
                ElmoPort.Write(txBuffer, 0, txBuffer.Length);

                //Begin Motion
                txBuffer = Encoding.UTF8.GetBytes(ElmoBegin);
                ElmoPort.Write(txBuffer, 0, txBuffer.Length);

                //Motor off
                txBuffer = Encoding.UTF8.GetBytes(ElmoMotorOff);
                ElmoPort.Write(txBuffer, 0, txBuffer.Length);

                return 0;
            }

            /// <summary>
            /// Echoes each reply byte to debug output as it appends it to ElmoRxString.
            /// </summary>
            private static void ElmoPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
            {
                while (ElmoPort.BytesToRead > 0)
                {
                    char ElmoRxChar = (char)ElmoPort.ReadByte();
                    Debug.Print(ElmoRxChar.ToString());
                    ElmoRxString += ElmoRxChar.ToString();
                }
            }

            private static void ElmoPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
            {

            }

        }

    /// <summary>
    /// Command line over a serial port: readCommand sends a prompt, then waits for a line ending in
    /// LF that the DataReceived handler gathers.
    /// </summary>
    public static class Console
    {
        public const string BeginCmd = "BG";
        public const string UploadCmd = "UP";
        public const string ExitCmd = "EX";
        public const string Error = "ERROR = ";

        /// <summary>
        /// A line feed ends a command; Trim in readCommand removes it along with any CR before it.
        /// </summary>
        static char ConsoleTerminatingChar = (char)0x0A;
        static string ConsoleRxString = "";
        static SerialPort ConsolePort = new SerialPort("COM1", 19200, Parity.None, 8, StopBits.One);
        static AutoResetEvent ConsoleReadEvent = new AutoResetEvent(false);

        public static int initSerialPort(string PortName)
        {
            ConsolePort.PortName = PortName;
            ConsolePort.ReadTimeout = 1000;
            ConsolePort.Open();
            ConsolePort.DiscardInBuffer(); //flushes the receive buffer
            ConsolePort.DiscardOutBuffer(); //flushes the transmit buffer
            ConsolePort.DataReceived += new SerialDataReceivedEventHandler(ConsolePort_DataReceived);
            ConsolePort.ErrorReceived += new SerialErrorReceivedEventHandler(ConsolePort_ErrorReceived);

            return 0;
        }

        public static int initConsole(string PortName)
        {
            initSerialPort(PortName);
            return 0;
        }

        /// <summary>
        /// Returns the trimmed line, so "BG\r\n" becomes "BG". On a timeout of 600000 ms it returns
        /// "ERROR = 0", since errorCode stays 0.
        /// </summary>
        public static string readCommand()
        {
            byte[] txBuffer = new byte[0];
            string cmdReadString = "";
            string ConsoleCmdString = "BG to begin, UP to upload, EX to exit\r\n";
            int errorCode = 0;
            
            txBuffer = Encoding.UTF8.GetBytes(ConsoleCmdString);
            ConsolePort.Write(txBuffer, 0, txBuffer.Length);

            EngrLog.writeEvent(Program.DateTimeNowMilliSec() + " ,Waiting for Console command");
            if (ConsoleReadEvent.WaitOne(10 * 60 * 1000, false))
            {
                cmdReadString = ConsoleRxString.Trim();
                // Cleared after reading so the next command starts from an empty buffer.
                ConsoleRxString = "";
            }
            else
            {
                cmdReadString = Error + errorCode.ToString();
                EngrLog.writeEvent(Program.DateTimeNowMilliSec() + " ,Console RD timed out");
            }

            return cmdReadString;
        }

        /// <summary>
        /// Writes the text unchanged, adding no prefix and no line ending; the callers in Main
        /// include their own CRLF.
        /// </summary>
        public static void InvalidCommandReceived(string lineToSend)
        {
            byte[] txBuffer = new byte[0];

            txBuffer = Encoding.UTF8.GetBytes(lineToSend);
            ConsolePort.Write(txBuffer, 0, txBuffer.Length);
        }

        /// <summary>
        /// Same write as InvalidCommandReceived; uploadData appends CRLF to each line before
        /// calling it.
        /// </summary>
        public static void sendLine(string lineToSend)
        {
            byte[] txBuffer = new byte[0];

            txBuffer = Encoding.UTF8.GetBytes(lineToSend);
            ConsolePort.Write(txBuffer, 0, txBuffer.Length);
        }

        /// <summary>
        /// Gathers bytes the same way as the pressure port, but signals on LF instead of CR.
        /// </summary>
        private static void ConsolePort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while (ConsolePort.BytesToRead > 0)
            {
                char ConsoleRxChar = (char)ConsolePort.ReadByte();
                Debug.Print(ConsoleRxChar.ToString());
                ConsoleRxString += ConsoleRxChar.ToString();
                if (ConsoleRxChar == ConsoleTerminatingChar) ConsoleReadEvent.Set();
            }
        }

        private static void ConsolePort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {

        }
    }

    /// <summary>
    /// Keeps two in-memory logs: writeEvent takes phase and I/O events, and writeData takes one PID
    /// row per GotoDepth step. Both lists grow with every call, nothing here removes entries, and
    /// each entry is also printed to debug output.
    /// </summary>
    public static class EngrLog
    {
        static ArrayList engrDataLog = new ArrayList();
        static ArrayList engrEventLog = new ArrayList();

        public static void writeData(string logString)
        {
            engrDataLog.Add(logString);
            Debug.Print(logString);
        }

        public static void writeEvent(string logString)
        {
            engrEventLog.Add(logString);
            Debug.Print(logString);
        }

        /// <summary>
        /// Sends every data entry in order, each followed by CRLF, and returns 0.
        /// </summary>
        public static int uploadData()
        {
            for (int i = 0; i < engrDataLog.Count; i++)
                Console.sendLine(engrDataLog[i].ToString() + "\r\n");
            return 0;
        }

        /// <summary>
        /// Prints the event log to debug output only, not to the console port.
        /// </summary>
        public static void readEvent()
        {
            for (int i = 0; i < engrEventLog.Count; i++)
                Debug.Print(engrEventLog[i].ToString());
        }

    }
}
