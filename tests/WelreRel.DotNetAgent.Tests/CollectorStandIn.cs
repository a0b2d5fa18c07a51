/*
 * Starts Collector.exe under mono on a free loopback port and exposes the request lines it records
 * to a temporary file. The constructor picks the port, launches the process and blocks until the
 * process prints its first line. Records rereads the file on each access, and WaitFor polls it.
 * Dispose kills the process and waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WelreRel.DotNetAgent.Tests
{
    /// <summary>
    /// Runs the collector stand-in (stubs/Collector) as a process on a free loopback port.
    /// </summary>
    internal sealed class CollectorStandIn : IDisposable
    {
        private readonly Process process;
        private readonly string recordFile = Path.GetTempFileName();

        public CollectorStandIn(string configurationFile = null)
        {
            // Binding to port 0 lets the system choose a free port. The port is read back and the
            // listener is stopped, so the child process can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Collector.exe");
            process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" {3}", exe, Port, recordFile, configurationFile))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the child writes its first line of output, so the constructor does not
            // return before then.
            process.StandardOutput.ReadLine();
        }

        public int Port { get; private set; }

        public string[] Records
        {
            get { return File.ReadAllLines(recordFile); }
        }

        /// <summary>
        /// The recorded requests to a path, waiting up to the timeout for one that matches.
        /// </summary>
        public string[] WaitFor(string path, Func<string, bool> match, int seconds)
        {
            // Polls ten times a second, so seconds = 20 gives up to 200 reads, about 20 seconds in
            // all. An empty array means no record matched in time.
            for (int i = 0; i < seconds * 10; i++)
            {
                // The second space-separated field of a record is taken as the request path and
                // matched against path by prefix, together with the caller's predicate.
                string[] found = Records.Where(r => r.Split(' ')[1].StartsWith(path) && match(r)).ToArray();
                if (found.Length > 0)
                {
                    return found;
                }
                Thread.Sleep(100);
            }
            return new string[0];
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
