// Stand-in for the float's hardware on the far ends of the firmware's serial lines, not the real
// devices: the DGH pressure module (COM3, far end dgh) answers each $1RD with the loop current for
// the modelled depth, and the Elmo motor drive (COM2, far end elmo) takes the jog velocity that
// moves the float. Main serves dgh and elmo in the current folder; tests may use the same class.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Float
    {
        /// <summary>
        /// Depth change in dBar per second for each count per second of jog velocity in motion.
        /// </summary>
        const double DBarPerCountPerSecond = 0.001;
        const double DBarPerMilliAmp = 0.6463823273900633;

        /// <summary>
        /// The DGH leaves this many $1RD unanswered, as a module that misses a command.
        /// </summary>
        public int DGHRepliesToMiss;

        SerialPort DGHPort;
        SerialPort ElmoPort;
        double depthDBar = 0.0;
        int jogVelocityCPS = 0;
        int velocityCPS = 0;
        bool motorOn = false;
        Stopwatch sinceUpdate = Stopwatch.StartNew();

        public static void Main()
        {
            new Float().Start("dgh", "elmo");
            System.Console.WriteLine("Float stand-in serving dgh and elmo");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string DGHPortName, string ElmoPortName)
        {
            DGHPort = new SerialPort(DGHPortName, 38400, Parity.None, 8, StopBits.One);
            ElmoPort = new SerialPort(ElmoPortName, 19200, Parity.None, 8, StopBits.One);
            DGHPort.Open();
            ElmoPort.Open();
            new Thread(() => Serve(DGHPort, '\r', DGHCommand)) { IsBackground = true }.Start();
            new Thread(() => Serve(ElmoPort, ';', ElmoCommand)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes both lines, so that nothing answers on them any more.
        /// </summary>
        public void Stop()
        {
            DGHPort.Close();
            ElmoPort.Close();
        }

        static void Serve(SerialPort port, char terminatingChar, Action<string> handle)
        {
            string command = "";
            try
            {
                while (port.IsOpen)
                {
                    char rxChar = (char)port.ReadByte();
                    if (rxChar == terminatingChar)
                    {
                        handle(command.Trim());
                        command = "";
                    }
                    else
                    {
                        command += rxChar;
                    }
                }
            }
            catch (Exception)
            {
                // Stop closed the line.
            }
        }

        /// <summary>
        /// Moves the modelled depth on by the time since the last update, never above the surface.
        /// </summary>
        double UpdateDepth()
        {
            lock (this)
            {
                depthDBar = Math.Max(0.0, depthDBar + velocityCPS * DBarPerCountPerSecond * sinceUpdate.Elapsed.TotalSeconds);
                sinceUpdate.Restart();
                return depthDBar;
            }
        }

        void DGHCommand(string command)
        {
            double depth = UpdateDepth();
            if (command != "$1RD") return;
            if (DGHRepliesToMiss > 0)
            {
                DGHRepliesToMiss--;
                System.Console.WriteLine("DGH " + command + ": no reply");
                return;
            }
            string reply = "*1" + (4.0 + depth / DBarPerMilliAmp).ToString("+0000.00000;-0000.00000", CultureInfo.InvariantCulture) + "\r";
            System.Console.WriteLine("DGH " + command + ": depth " + depth.ToString("F3", CultureInfo.InvariantCulture) + " dBar, reply " + reply.Trim());
            byte[] txBuffer = Encoding.ASCII.GetBytes(reply);
            DGHPort.Write(txBuffer, 0, txBuffer.Length);
        }

        void ElmoCommand(string command)
        {
            double depth = UpdateDepth();
            lock (this)
            {
                int jogVelocity;
                if (command.StartsWith("JV=") && int.TryParse(command.Substring(3), out jogVelocity)) jogVelocityCPS = jogVelocity;
                else if (command.StartsWith("MO=")) motorOn = command == "MO=1";
                else if (command == "BG") velocityCPS = jogVelocityCPS;
                else if (command == "ST") velocityCPS = 0;
                // A disabled motor takes no motion.
                if (!motorOn) velocityCPS = 0;
            }
            System.Console.WriteLine("Elmo " + command + ": depth " + depth.ToString("F3", CultureInfo.InvariantCulture) + " dBar");
        }
    }
}
