using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MFConsoleApplication1.Tests
{
    /// <summary>
    /// Runs Program.Main once, as the program joins its parts: socat pairs for COM1, COM2 and COM3 in
    /// a folder of its own, the Float stand-in on dgh and elmo, and the operator on console. One
    /// mission: a wrong line, BG, the dive (whose first DGH read gets no reply) and the ascent, a
    /// wrong line, UP, BG again, EX.
    /// </summary>
    public class Mission : IDisposable
    {
        /// <summary>
        /// The tests count prompts by splitting on this exact string, so the text between two
        /// prompts is what one command printed.
        /// </summary>
        public const string Prompt = "BG to begin, UP to upload, EX to exit\r\n";
        readonly StringWriter output = new StringWriter();
        readonly TextWriter syncOutput;
        /// <summary>
        /// Filled by the DataReceived handler on another thread, so every read and append takes a
        /// lock on it.
        /// </summary>
        readonly StringBuilder consoleText = new StringBuilder();
        readonly Process[] socats;
        readonly Stubs.Float floatStandIn = new Stubs.Float();
        readonly SerialPort operatorPort;
        readonly Stopwatch watch = Stopwatch.StartNew();
        public double PreMissionDelaySeconds, DwellSeconds;
        public int DataLinesBeforeUpload;
        public bool MainReturned;

        public Mission()
        {
            syncOutput = TextWriter.Synchronized(output);
            System.Console.SetOut(syncOutput);
            string folder = Directory.CreateTempSubdirectory("float").FullName;
            Directory.SetCurrentDirectory(folder);
            // Each pair gives two raw pty links without echo; "COM3 dgh" gives
            // pty,link=COM3,raw,echo=0 and pty,link=dgh,raw,echo=0. The loop below waits only for
            // the far ends to appear.
            socats = new[] { "COM3 dgh", "COM2 elmo", "COM1 console" }.Select(pair => Process.Start("socat",
                pair.Split(' ').Select(end => "pty,link=" + end + ",raw,echo=0"))).ToArray();
            while (!new[] { "dgh", "elmo", "console" }.All(File.Exists)) Thread.Sleep(50);
            floatStandIn.Start("dgh", "elmo");
            operatorPort = new SerialPort("console", 19200, Parity.None, 8, StopBits.One);
            operatorPort.DataReceived += (sender, e) => { lock (consoleText) consoleText.Append(operatorPort.ReadExisting()); };
            operatorPort.Open();

            // Set before Main starts: a one-minute delay, a one-minute dwell, and a dive to 1.0
            // dBar and back to 0.0.
            Program.ConfigFile.preMissionDelayMinutes = 1;
            Program.ConfigFile.dwellAtDepthMinutes = 1;
            Program.ConfigFile.depthTable = new double[] { 1.0, 0.0 };
            Thread main = new Thread(Program.Main) { IsBackground = true };
            main.Start();
            // Nothing here fails on a timeout; a step that never happened shows up later as a
            // failed assertion.
            WaitForConsole(1, 30);
            Send("XX");
            WaitForConsole(2, 10);
            double bgSent = Send("BG");
            // Set only after BG is sent, so no DGH read before the mission loses its reply.
            floatStandIn.DGHRepliesToMiss = 1;
            // Measured from the write of BG to the descend message; the tests expect 59.5 to 65
            // seconds.
            PreMissionDelaySeconds = WaitForOutput("Starting Descend Phase", 90) - bgSent;
            double dwellStarted = WaitForOutput("Starting Dwell At Depth Phase", 300);
            DwellSeconds = WaitForOutput("Starting Ascend Phase", 90) - dwellStarted;
            WaitForConsole(3, 300);
            Send("XX");
            WaitForConsole(4, 10);
            // Counted before UP so the upload can be compared with the data lines logged during
            // the dive.
            DataLinesBeforeUpload = Regex.Matches(Output, "PID Press").Count;
            Send("UP");
            WaitForConsole(5, 10);
            // The second dive goes to the surface, so that it ends at once.
            Program.ConfigFile.preMissionDelayMinutes = 0;
            Program.ConfigFile.dwellAtDepthMinutes = 0;
            // The table is changed in place: index 0 becomes the surface and index 1 is already
            // 0.0.
            Program.ConfigFile.depthTable[0] = 0.0;
            Send("BG");
            WaitForConsole(6, 60);
            Send("EX");
            // False if Main has not returned within ten seconds of EX.
            MainReturned = main.Join(10000);
            // From here on nothing answers on dgh, which the pressure test relies on.
            floatStandIn.Stop();
        }

        public string Output { get { lock (syncOutput) return output.ToString(); } }

        public string ConsoleText { get { lock (consoleText) return consoleText.ToString(); } }

        double Send(string line)
        {
            operatorPort.Write(line + "\n");
            return watch.Elapsed.TotalSeconds;
        }

        double WaitFor(Func<bool> seen, int seconds)
        {
            // Polls every 20 ms and returns the time either way, so callers get a time even when
            // the condition never held.
            double end = watch.Elapsed.TotalSeconds + seconds;
            while (!seen() && watch.Elapsed.TotalSeconds < end) Thread.Sleep(20);
            return watch.Elapsed.TotalSeconds;
        }

        double WaitForOutput(string text, int seconds)
        {
            return WaitFor(() => Output.Contains(text), seconds);
        }

        void WaitForConsole(int prompts, int seconds)
        {
            // n prompts split the text into n + 1 parts. For example, "a" + Prompt + "b" gives 2
            // parts, which is one prompt.
            WaitFor(() => ConsoleText.Split(Prompt).Length > prompts, seconds);
        }

        public void Dispose()
        {
            operatorPort.Close();
            foreach (Process socat in socats) socat.Kill();
        }
    }

    /// <summary>
    /// The class fixture builds one Mission for all the facts, so each fact only inspects the
    /// finished mission.
    /// </summary>
    public class JobTests : IClassFixture<Mission>
    {
        /// <summary>
        /// A DGH reading as the stand-in prints it, with the modelled depth as its group.
        /// </summary>
        const string DGHReading = @"DGH \$1RD: depth (\S+) dBar";
        readonly Mission mission;

        public JobTests(Mission mission)
        {
            this.mission = mission;
        }

        /// <summary>
        /// The console's text between prompt n - 1 and prompt n.
        /// </summary>
        string BeforePrompt(int n)
        {
            string[] parts = mission.ConsoleText.Split(Mission.Prompt);
            // Null until prompt n has arrived. BeforePrompt(1) is the text before the first
            // prompt.
            return parts.Length > n ? parts[n - 1] : null;
        }

        /// <summary>
        /// The stand-in's depth at the last reading before the nth time GotoDepth returned.
        /// </summary>
        double DepthWhenReturned(int n)
        {
            // parts[n - 1] runs from the (n - 1)th return to the nth, and its last reading is the
            // depth at that return.
            string[] parts = mission.Output.Split("Returned from GotoBottom GotoDepth");
            Assert.True(parts.Length > n, "GotoDepth returned fewer than " + n + " times");
            MatchCollection readings = Regex.Matches(parts[n - 1], DGHReading);
            return Depth(readings[readings.Count - 1]);
        }

        static double Depth(Match reading)
        {
            return double.Parse(reading.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        string[] ElmoCommands()
        {
            return Regex.Matches(mission.Output, @"Elmo (\S+):").Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void StartInitialisesTheElmoAndPrompts()
        {
            Assert.Equal(new[] { "ST", "MO=0", "UM=2", "JV=0", "MO=1", "BG", "MO=0" }, ElmoCommands().Take(7));
            Assert.Equal("", BeforePrompt(1));
        }

        [Fact]
        public void PreMissionRefusesOtherLinesAndBGStartsAfterTheDelay()
        {
            Assert.Equal("Only BG and EX commands are valid at this point\r\n", BeforePrompt(2));
            Assert.InRange(mission.PreMissionDelaySeconds, 59.5, 65.0);
        }

        [Fact]
        public void DescendStopsWithinTheBandOfTheTarget()
        {
            Assert.InRange(DepthWhenReturned(1), 0.5, 1.5);
            string[] commands = ElmoCommands().Skip(7).ToArray();
            // Zip pairs each command with the next one, so this needs a nonzero JV followed at
            // once by BG after the start-up seven.
            Assert.Contains(commands.Zip(commands.Skip(1)), pair => pair.First.StartsWith("JV=") && pair.First != "JV=0" && pair.Second == "BG");
            Assert.DoesNotContain("JV=NaN", commands);
            Assert.DoesNotContain("timed out waiting for DGH Pressure", mission.Output);
        }

        [Fact]
        public void DwellWaitsItsMinutesAtTheDepth()
        {
            Assert.InRange(mission.DwellSeconds, 59.5, 65.0);
            string ascent = mission.Output.Substring(mission.Output.IndexOf("Starting Ascend Phase"));
            // The first reading of the ascent must be within 0.01 dBar of the depth at the end of
            // the descent, so the float held still while it dwelt.
            Assert.Equal(DepthWhenReturned(1), Depth(Regex.Match(ascent, DGHReading)), 0.01);
        }

        [Fact]
        public void AscendReturnsToTheSurfaceAndPrompts()
        {
            Assert.InRange(DepthWhenReturned(2), 0.0, 0.5);
            Assert.Equal("", BeforePrompt(3));
        }

        [Fact]
        public void SurfaceCommands()
        {
            Assert.Equal("Only BG, UP and EX commands are valid at this point\r\n", BeforePrompt(4));
            string upload = BeforePrompt(5);
            Assert.Equal(mission.DataLinesBeforeUpload, Regex.Matches(upload, @"PID Press\. \(dBar\): [^\r\n]*\r\n").Count);
            // Every upload line must be a data line: splitting on "\r\n" leaves one empty part
            // after the last line.
            Assert.Equal(mission.DataLinesBeforeUpload, upload.Split("\r\n").Length - 1);
            // One descend from the mission and one from the second BG.
            Assert.Equal(2, mission.Output.Split("Starting Descend Phase").Length - 1);
            Assert.Equal("", BeforePrompt(6));
            Assert.True(mission.MainReturned);
        }

        [Fact]
        public void ReadPressureReturnsNaNWhenTheDGHIsSilentLateOrShort()
        {
            int before = mission.Output.Length;
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(double.IsNaN(DGHPressure.readPressure()));
            Assert.InRange(watch.ElapsedMilliseconds, 1000, 1500);
            Assert.Contains("DGH RD timed out", mission.Output.Substring(before));
            // The stand-in is stopped, so this test answers on dgh: first the late reply to the
            // read above, then a reply cut short. Neither is a sample.
            using (SerialPort dgh = new SerialPort("dgh", 38400, Parity.None, 8, StopBits.One))
            {
                dgh.Open();
                // Arrives after the timed-out read above, so the next read must not take it as a
                // sample.
                dgh.Write("*1+0012.00000\r");
                Thread.Sleep(200);
                Assert.True(double.IsNaN(DGHPressure.readPressure()));
                // Fires 200 ms into the read below, so the short reply arrives while readPressure
                // is waiting.
                using (Timer shortReply = new Timer(state => dgh.Write("*1+12.0\r"), null, 200, Timeout.Infinite))
                    Assert.True(double.IsNaN(DGHPressure.readPressure()));
            }
        }

        [Fact]
        public void ReadEventPrintsTheEventLog()
        {
            int before = mission.Output.Length;
            // The event log must hold both the first and the last phase of the mission.
            EngrLog.readEvent();
            string printed = mission.Output.Substring(before);
            Assert.Contains("Starting Initialize Phase", printed);
            Assert.Contains("Starting Exit Phase", printed);
        }
    }
}
