/*
 * Runs the built diagnostics program end to end, then checks its console output and the report
 * file it writes. Run starts one process in a terminal, answers its closing prompt, and keeps the
 * output, exit code and report. Through IClassFixture, xUnit builds one shared Run for
 * ProgramTests, and most tests read that single run. AssertComplete checks the exit code and that
 * the report headings appear in order. The last test starts its own Run with environment overrides
 * for unresolvable names and a closed port, while it holds UDP port 68.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace TorroVik.Tests
{
    // One run of the built program as a user starts it: in a terminal (script), in a fresh working folder,
    // with a key sent for its closing prompt. Its output goes through cat, which waits for the folder opener too.
    public class Run
    {
        public string Folder, Output, Report;
        public int ExitCode;

        /// <summary>
        /// xUnit uses this constructor for the fixture, so the program runs with the environment it
        /// inherits and no overrides.
        /// </summary>
        public Run() : this(new string[0]) { }

        /// <summary>
        /// Settings must alternate name and value; with an odd count, settings[i + 1] throws.
        /// </summary>
        internal Run(params string[] settings)
        {
            Folder = Directory.CreateTempSubdirectory("torrovik").FullName;
            string program = Path.Combine(AppContext.BaseDirectory, "NetworkDiagnostics.dll");
            // script -q -e -c gives the program a terminal and passes its exit status back, and
            // the typescript goes to /dev/null. pipefail makes the bash pipeline fail when dotnet
            // fails, even though cat succeeds.
            var start = new ProcessStartInfo("script", $"-qec \"bash -o pipefail -c 'dotnet {program} | cat'\" /dev/null")
            {
                WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            for (int i = 0; i < settings.Length; i += 2)
            {
                start.Environment[settings[i]] = settings[i + 1];
            }
            using (Process process = Process.Start(start))
            {
                // One key answers the program's closing prompt, and closing input afterwards
                // signals end of input.
                process.StandardInput.Write("x");
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe can't block
                // the child process.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
            // If the program wrote no report in its working folder, this throws and the fixture
            // fails.
            Report = File.ReadAllText(Path.Combine(Folder, "NetworkDiagnosticsResult.txt"));
        }
    }

    public class ProgramTests : IClassFixture<Run>
    {
        readonly Run run;

        public ProgramTests(Run run)
        {
            this.run = run;
        }

        /// <summary>
        /// ^ anchors at each line start, so 30 report lines beginning "Ping n: Success" count as
        /// 30.
        /// </summary>
        static int Lines(string text, string pattern)
        {
            return Regex.Matches(text, pattern, RegexOptions.Multiline).Count;
        }

        static void AssertComplete(Run run)
        {
            Assert.Equal(0, run.ExitCode);
            // Each search starts where the previous heading was found, so a heading that appears
            // only earlier in the report fails as out of order.
            int at = 0;
            foreach (string heading in new[] { "TorroVik Results", "Test Date:", "Jitter and Packet Loss Test", "Traceroute Test",
                "Local LAN IPs Check", "WAN IP Check", "DNS Test", "Multiple DHCP Servers Check" })
            {
                at = run.Report.IndexOf(heading, at, StringComparison.Ordinal);
                Assert.True(at >= 0, heading + " missing or out of order");
            }
        }

        [Fact]
        public void FullRunReportsEveryStepAndWritesTheReport()
        {
            AssertComplete(run);
            for (int step = 1; step <= 6; step++)
            {
                // Each numbered step needs "..." and then Done on the same line, for example "2.
                // Something... Done".
                Assert.Matches($"{step}\\. [^\\n]*\\.\\.\\.[^\\n]*Done", run.Output);
            }
            Assert.Contains("Diagnostics completed.", run.Output);
        }

        [Fact]
        public void PingTestSends30PingsToThePingAddress()
        {
            Assert.Contains("Ping Address: 127.0.0.1", run.Report);
            Assert.Contains("Ping Count: 30", run.Report);
            Assert.Equal(30, Lines(run.Report, @"^Ping \d+: Success"));
        }

        [Fact]
        public void TracerouteCopiesTheHopsIntoTheReport()
        {
            Assert.Contains("Traceroute Address: 127.0.0.1", run.Report);
            Assert.Equal(1, Lines(run.Report, @"^ *1 +127\.0\.0\.1 "));
        }

        [Fact]
        public void LocalLanIPsListsEachIPv4AddressOfTheHostName()
        {
            // The expected addresses come from the same host-name lookup, filtered to IPv4.
            var addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToList();
            Assert.NotEmpty(addresses);
            Assert.All(addresses, ip => Assert.Contains("Local LAN IP: " + ip, run.Report));
        }

        [Fact]
        public void WanIPShowsTheServiceAnswer()
        {
            Assert.Contains("WAN IP: 127.0.0.1", run.Report);
        }

        [Fact]
        public void DnsTestResolvesAndPingsBothNames()
        {
            foreach (string name in new[] { "TORROVIK_SUPPORT_HOST", "TORROVIK_PUBLIC_HOST" })
            {
                // The host names come from this test process's environment and are escaped so dots
                // match literally; if a variable is unset, Regex.Escape throws.
                string host = Regex.Escape(Environment.GetEnvironmentVariable(name));
                Assert.Matches($"Pinging {host}\\r?\\nResolved IP: \\S+\\r?\\nPing to \\S+ succeeded", run.Report);
            }
        }

        [Fact]
        public void DhcpCheckListsEveryServerThatAnswers()
        {
            Assert.Contains("Multiple DHCP Servers detected:", run.Report);
            Assert.Contains("- 127.0.0.2", run.Report);
            Assert.Contains("- 127.0.0.3", run.Report);
        }

        [Fact]
        public void KeyPressOpensTheWorkingFolder()
        {
            Assert.Contains("Opened folder: " + run.Folder, run.Output);
        }

        [Fact]
        public void UnreachableNamesServicesAndPortsAreReportedAsErrorsAndTheReportStaysComplete()
        {
            Run failing;
            // The DHCP client port stays bound for the whole failing run, and the DHCP failure
            // assertion below relies on that.
            using (new UdpClient(new IPEndPoint(IPAddress.Any, 68)))
            {
                // Names ending in .invalid never resolve, and port 1 on loopback is expected to
                // refuse the WAN request.
                failing = new Run("TORROVIK_PING_ADDRESS", "no-such-host.invalid",
                    "TORROVIK_SUPPORT_HOST", "no-such-host.invalid", "TORROVIK_WAN_IP_URL", "http://127.0.0.1:1/");
            }
            Assert.Equal(30, Lines(failing.Report, @"^Ping \d+: Error - "));
            Assert.Contains("DNS Test for no-such-host.invalid failed", failing.Report);
            Assert.Matches(@"WAN IP: Error - \S", failing.Report);
            Assert.Matches(@"DHCP check on \S+ failed: \S", failing.Report);
            // Even after these failures, the report must still contain every heading in order.
            AssertComplete(failing);
        }
    }
}
