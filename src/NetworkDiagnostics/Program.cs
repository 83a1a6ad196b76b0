/*
 * Runs a fixed sequence of six network checks and writes their results as sections of one text
 * report in the working directory, printing progress to the console. Main opens a single
 * StreamWriter and passes it to each check in turn; every check appends a heading, its findings
 * and a blank line, so the report follows the call order. Target hosts come from environment
 * variables with built-in fallbacks, and the ping and traceroute steps read the same variable.
 * After the writer is closed, the user is prompted and the report's folder is opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TorroVik
{
    class Program
    {
        static async Task Main(string[] args)
        {
            Console.WriteLine("TorroVik Started... This test should take roughly 5 minutes. Please do not close the console window.");
            Console.WriteLine("Progress:");

            // The report always goes to the current working directory, and StreamWriter opened
            // with just a path overwrites any earlier report of the same name.
            string outputPath = Path.Combine(Directory.GetCurrentDirectory(), "NetworkDiagnosticsResult.txt");

            // Every check writes through this one writer. The block must end before OpenFolder so
            // the file is flushed and released by the time the folder is shown.
            using (StreamWriter writer = new StreamWriter(outputPath))
            {
                writer.WriteLine("TorroVik Results");
                writer.WriteLine("==========================");
                writer.WriteLine($"Test Date: {DateTime.Now}");
                writer.WriteLine();

                Console.Write("1. Running Jitter and Packet Loss Test...");
                await PingTest(writer);
                Console.WriteLine("Done");

                Console.Write("2. Running Traceroute Test...");
                await TracerouteTest(writer);
                Console.WriteLine("Done");

                Console.Write("3. Checking Local LAN IPs...");
                CheckLocalLanIPs(writer);
                Console.WriteLine("Done");

                Console.Write("4. Checking WAN IP...");
                await CheckWanIP(writer);
                Console.WriteLine("Done");

                Console.Write("5. Running DNS Test...");
                await DnsTest(writer);
                Console.WriteLine("Done");

                Console.Write("6. Checking for Multiple DHCP Servers...");
                await CheckMultipleDhcpServers(writer);
                Console.WriteLine("Done");
            }

            Console.WriteLine();
            Console.WriteLine("Diagnostics completed. A new file has been generated and should be sent to support@diagnostics-help.example");
            Console.WriteLine("Press any key to open the folder and close the application...");
            // Blocks until a key is pressed, so the folder opens only after the user has read the
            // message.
            Console.ReadKey();

            OpenFolder(outputPath);
        }

        /// <summary>
        /// Sends pingCount sequential echo requests and logs each reply's status and round-trip
        /// time as raw lines; no jitter or loss figure is computed. With 30 pings and a 1000 ms
        /// timeout, an unreachable host costs about 30 seconds.
        /// </summary>
        static async Task PingTest(StreamWriter writer)
        {
            string ipAddress = Environment.GetEnvironmentVariable("TORROVIK_PING_ADDRESS") ?? "203.0.113.10";
            Ping pingSender = new Ping();
            int timeout = 1000;
            int pingCount = 30;

            writer.WriteLine("Jitter and Packet Loss Test");
            writer.WriteLine("Ping Address: " + ipAddress);
            writer.WriteLine($"Ping Count: {pingCount}");

            for (int i = 0; i < pingCount; i++)
            {
                try
                {
                    // Each send is awaited before the next, so the single Ping instance never has
                    // two requests in flight, which Ping does not allow.
                    PingReply reply = await pingSender.SendPingAsync(ipAddress, timeout);
                    writer.WriteLine($"Ping {i + 1}: {reply.Status} - {reply.RoundtripTime} ms");
                }
                catch (Exception ex)
                {
                    // A failed attempt still writes exactly one line and the loop continues, so
                    // the section always has pingCount ping lines.
                    writer.WriteLine($"Ping {i + 1}: Error - {ex.Message}");
                }
            }

            writer.WriteLine();
        }

        static async Task TracerouteTest(StreamWriter writer)
        {
            // Same variable and fallback as PingTest, so both sections describe the same target.
            string ipAddress = Environment.GetEnvironmentVariable("TORROVIK_PING_ADDRESS") ?? "203.0.113.10";

            writer.WriteLine("Traceroute Test");
            writer.WriteLine("Traceroute Address: " + ipAddress);

            using (Process process = new Process())
            {
                process.StartInfo.FileName = "tracert";
                // -d stops tracert from doing reverse name lookups for each hop.
                process.StartInfo.Arguments = "-d " + ipAddress;
                process.StartInfo.RedirectStandardOutput = true;
                // Redirecting standard output requires UseShellExecute to be false.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();

                // ReadToEndAsync completes only when the process closes its output, so the whole
                // hop listing is written as one block.
                string output = await process.StandardOutput.ReadToEndAsync();
                writer.WriteLine(output);
            }

            writer.WriteLine();
        }

        static void CheckLocalLanIPs(StreamWriter writer)
        {
            writer.WriteLine("Local LAN IPs Check");

            // If the host has no IPv4 addresses, the section holds only its heading and a blank
            // line.
            string[] localIPs = GetLocalIPAddresses();
            foreach (string ip in localIPs)
            {
                writer.WriteLine("Local LAN IP: " + ip);
            }

            writer.WriteLine();
        }

        static async Task CheckWanIP(StreamWriter writer)
        {
            writer.WriteLine("WAN IP Check");

            // Failures come back as an "Error - ..." string rather than an exception, so this line
            // is written either way.
            string publicIP = await GetPublicIPAddress();
            writer.WriteLine("WAN IP: " + publicIP);

            writer.WriteLine();
        }

        static async Task DnsTest(StreamWriter writer)
        {
            writer.WriteLine("DNS Test");

            // Each host is resolved and pinged in its own call with its own catch, so a failure on
            // the first host does not skip the second.
            await PingTestForDns(Environment.GetEnvironmentVariable("TORROVIK_SUPPORT_HOST") ?? "ss.support-server.example", writer);
            await PingTestForDns(Environment.GetEnvironmentVariable("TORROVIK_PUBLIC_HOST") ?? "google.com", writer);

            writer.WriteLine();
        }

        /// <summary>
        /// Resolves the name, then pings every returned address with the default ping timeout. An
        /// exception from resolution or from any ping ends this host's section with one failure
        /// line, so addresses after the failing one are not tried.
        /// </summary>
        static async Task PingTestForDns(string dnsAddress, StreamWriter writer)
        {
            writer.WriteLine("Pinging " + dnsAddress);
            try
            {
                IPHostEntry hostEntry = await Dns.GetHostEntryAsync(dnsAddress);
                foreach (IPAddress ip in hostEntry.AddressList)
                {
                    writer.WriteLine($"Resolved IP: {ip}");
                    Ping pingSender = new Ping();
                    PingReply pingReply = await pingSender.SendPingAsync(ip);

                    if (pingReply.Status == IPStatus.Success)
                    {
                        writer.WriteLine($"Ping to {ip} succeeded: {pingReply.RoundtripTime} ms");
                    }
                    else
                    {
                        // Only the fact of failure is logged here; the reply's status value is not
                        // written.
                        writer.WriteLine($"Ping to {ip} failed.");
                    }
                }
            }
            catch (Exception ex)
            {
                writer.WriteLine("DNS Test for " + dnsAddress + " failed: " + ex.Message);
            }
        }

        static async Task CheckMultipleDhcpServers(StreamWriter writer)
        {
            writer.WriteLine("Multiple DHCP Servers Check");

            // Re-reads the same IPv4 list as the LAN check and probes for DHCP from each address
            // separately.
            string[] localIPs = GetLocalIPAddresses();
            foreach (string localIp in localIPs)
            {
                writer.WriteLine("Checking for DHCP servers on: " + localIp);
                List<string> dhcpServers;
                try
                {
                    // Only SocketException is handled here, for example when binding port 68 on
                    // this address fails. The address gets a failure line and a blank line, and
                    // the loop moves on.
                    dhcpServers = await DiscoverDhcpServers(localIp);
                }
                catch (SocketException ex)
                {
                    writer.WriteLine("DHCP check on " + localIp + " failed: " + ex.Message);
                    writer.WriteLine();
                    continue;
                }

                // Results are classified by distinct responder address. Replies from two different
                // addresses print the Multiple list, one address prints the Single line, and none
                // prints the No line.
                if (dhcpServers.Count > 1)
                {
                    writer.WriteLine("Multiple DHCP Servers detected:");
                    foreach (string dhcpServer in dhcpServers)
                    {
                        writer.WriteLine("- " + dhcpServer);
                    }
                }
                else if (dhcpServers.Count == 1)
                {
                    writer.WriteLine("Single DHCP Server detected: " + dhcpServers[0]);
                }
                else
                {
                    writer.WriteLine("No DHCP Servers detected.");
                }
                writer.WriteLine();
            }
        }

        /// <summary>
        /// Broadcasts one discover from the client port on the given address and records the source
        /// address of every datagram that arrives within five seconds. Replies are not parsed, so
        /// any UDP datagram reaching this socket counts as a server.
        /// </summary>
        static async Task<List<string>> DiscoverDhcpServers(string localIp)
        {
            List<string> dhcpServers = new List<string>();
            using (UdpClient udpClient = new UdpClient())
            {
                // The broadcast option has to be set before sending to the limited broadcast
                // address, or the send is refused with a SocketException.
                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                udpClient.Client.Bind(new IPEndPoint(IPAddress.Parse(localIp), 68));
                byte[] dhcpDiscoverMessage = CreateDhcpDiscoverPacket();
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Broadcast, 67);
                await udpClient.SendAsync(dhcpDiscoverMessage, dhcpDiscoverMessage.Length, endPoint);

                DateTime startTime = DateTime.Now;
                // Checking Available instead of awaiting ReceiveAsync directly lets the loop stop
                // at the five-second mark even if nothing arrives. ReceiveAsync is only called
                // once a datagram is already queued.
                while ((DateTime.Now - startTime).TotalSeconds < 5)
                {
                    if (udpClient.Available > 0)
                    {
                        UdpReceiveResult receivedResults = await udpClient.ReceiveAsync();
                        string serverAddress = receivedResults.RemoteEndPoint.Address.ToString();
                        // Repeated replies from one server are counted once.
                        if (!dhcpServers.Contains(serverAddress))
                        {
                            dhcpServers.Add(serverAddress);
                        }
                    }
                }
            }
            return dhcpServers;
        }

        /// <summary>
        /// Builds a 247-byte packet: a 240-byte fixed header ending in the four-byte magic cookie
        /// at offsets 236 to 239, then 7 option bytes starting at offset 240. A new array is
        /// already zeroed, so the explicit zero writes only make the layout visible.
        /// </summary>
        static byte[] CreateDhcpDiscoverPacket()
        {
            byte[] message = new byte[240];
            message[0] = 1; // Boot Request
            message[1] = 1; // Hardware Type: Ethernet
            message[2] = 6; // Hardware Address Length
            message[3] = 0; // Hops
            message[4] = 0x39; // Transaction ID
            message[5] = 0x03;
            message[6] = 0xF3;
            message[7] = 0x26;
            message[8] = 0; // Seconds
            message[9] = 0;
            message[10] = 0x80; // Flags
            message[11] = 0;
            // Client IP Address
            message[12] = 0;
            message[13] = 0;
            message[14] = 0;
            message[15] = 0;
            // Your IP Address
            message[16] = 0;
            message[17] = 0;
            message[18] = 0;
            message[19] = 0;
            // Server IP Address
            message[20] = 0;
            message[21] = 0;
            message[22] = 0;
            message[23] = 0;
            // Gateway IP Address
            message[24] = 0;
            message[25] = 0;
            message[26] = 0;
            message[27] = 0;
            // Client Hardware Address
            message[28] = 0;
            // The six address bytes at offsets 28 through 33 match the length of 6 set in byte 2.
            // The rest of the field stays zero.
            message[29] = 0x0C;
            message[30] = 0x29;
            message[31] = 0x44;
            message[32] = 0x55;
            message[33] = 0x66;
            // Clears offsets 34 through 235, which the fresh array already holds as zero.
            for (int i = 34; i < 236; i++)
            {
                message[i] = 0; // BOOTP legacy (padding)
            }
            // Magic Cookie
            message[236] = 99;
            message[237] = 130;
            message[238] = 83;
            message[239] = 99;

            // Each option is a type, a length, then that many value bytes. The two options take
            // three bytes each and the end marker takes the seventh.
            byte[] options = new byte[7];
            options[0] = 53; // DHCP Message Type
            options[1] = 1;  // Length
            options[2] = 1;  // DHCP Discover
            options[3] = 55; // Parameter Request List
            options[4] = 1;  // Length
            options[5] = 1;  // Subnet Mask
            options[6] = 255; // End

            // Combine message and options
            byte[] dhcpPacket = new byte[message.Length + options.Length];
            Buffer.BlockCopy(message, 0, dhcpPacket, 0, message.Length);
            Buffer.BlockCopy(options, 0, dhcpPacket, message.Length, options.Length);

            return dhcpPacket;
        }

        /// <summary>
        /// Resolves the machine's own host name and keeps only IPv4 entries as strings, in the
        /// order resolution returns them. It is called separately by the LAN and DHCP checks.
        /// </summary>
        static string[] GetLocalIPAddresses()
        {
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => ip.ToString())
                .ToArray();
        }

        static async Task<string> GetPublicIPAddress()
        {
            using (var client = new HttpClient())
            {
                try
                {
                    // The URL can be overridden by environment variable. Trim strips whitespace
                    // around the response body, such as a trailing newline.
                    return (await client.GetStringAsync(Environment.GetEnvironmentVariable("TORROVIK_WAN_IP_URL") ?? "http://api.ipify.org")).Trim();
                }
                catch (Exception ex)
                {
                    return "Error - " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Opens the report's directory through the shell, since UseShellExecute with a folder path
        /// hands it to the default file browser. GetDirectoryName returns null for a root path, and
        /// then nothing is opened.
        /// </summary>
        static void OpenFolder(string filePath)
        {
            string folderPath = Path.GetDirectoryName(filePath);
            if (folderPath != null)
            {
                Process.Start(new ProcessStartInfo()
                {
                    FileName = folderPath,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
        }
    }
}
