/*
 * Supplies polling and a dongle process for the service tests. Wait.Until retries a condition
 * every 50 ms. StandIn writes a transmitter list to a temporary file, starts a bash script under
 * the solution root with that file and a link name, and collects each line the process prints.
 * Mark, Printed and WaitPrinted let a test look only at lines printed after a given point, while
 * Send writes a command line to the process. The assembly attribute runs tests one at a time, so
 * no two tests use the dongle or Database.Instance at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Telvatec.Mdm.Interface.TelvatecProductLicenseFree(true)]

namespace Telvatec.Tests
{
    public static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds or the time is up; returns its last value.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 15000)
        {
            // A condition that already holds returns true at once, even with zero milliseconds.
            // Otherwise it is retried every 50 ms, and false is returned after the first failing
            // check past the deadline.
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// The dongle stand-in of stubs/, started with a transmitter file of the test's own. Lines
    /// sent go to the transmitters; what they print is collected.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The characters from index 10 give each transmitter's type and value suffix, so T1 is
        /// TYPE01 with value V01.
        /// </summary>
        public const string T1 = "0007800A1B01", T2 = "0007800A1B02", T3 = "0007800A1B03", T4 = "0007800A1B04", T5 = "0007800A1B05", R = "0007800A1B0A";
        public const string DongleAddress = "0007800000D0";

        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        public readonly string LinkName;

        public static string Root
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Telvatec.sln")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        /// <summary>
        /// Measurement transmitters (serial, type, value) and request transmitters (serial).
        /// </summary>
        public StandIn(IEnumerable<string> measurement, IEnumerable<string> request = null, string linkName = "usb-Bluegiga_Low_Energy_Dongle_1-if00")
        {
            LinkName = linkName;
            var file = Path.GetTempFileName();
            // Each line holds the serial, the role, a type, a model, a firmware version, a number
            // and a value. For T1 that is TYPE01 and V01. Request transmitters get REQ and a dash
            // instead.
            File.WriteAllLines(file, new[] { "dongle " + DongleAddress }
                .Concat(measurement.Select(s => s + " measurement TYPE" + s.Substring(10) + " BD-100 1.0.5.6 87 V" + s.Substring(10)))
                .Concat((request ?? new string[0]).Select(s => s + " request REQ BR-10 1.0.1 90 -")));
            _process = new Process
            {
                StartInfo = new ProcessStartInfo("bash", string.Format("\"{0}/stubs/start-dongle.sh\" \"{1}\" {2}", Root, file, linkName))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                }
            };
            // Output arrives on another thread, so _lines is locked here and in each reader. A
            // null Data marks the end of the stream.
            _process.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                    lock (_lines) _lines.Add(e.Data);
            };
            _process.Start();
            _process.BeginOutputReadLine();
            // The constructor returns only once the link exists and the script has printed ready.
            // Otherwise it fails the test after 30 seconds.
            Assert.True(Wait.Until(() => File.Exists(LinkPath) && Printed("ready", 0), 30000), "stand-in did not start");
        }

        public string LinkPath
        {
            get { return "/dev/serial/by-id/" + LinkName; }
        }

        public int Mark()
        {
            // The returned count, passed as from, makes Printed skip earlier lines such as those
            // from a previous test.
            lock (_lines) return _lines.Count;
        }

        public bool Printed(string text, int from)
        {
            lock (_lines) return _lines.Skip(from).Any(l => l.Contains(text));
        }

        public bool WaitPrinted(string text, int from, int milliseconds = 10000)
        {
            return Wait.Until(() => Printed(text, from), milliseconds);
        }

        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
            // The flush sends the command at once while the test polls for its effect.
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Stops socat (the script execs it) with SIGTERM, which takes the link away.
        /// </summary>
        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // After SIGTERM the process gets five seconds before Kill. The link is then waited
                // for and deleted if it is still there.
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                if (!_process.WaitForExit(5000))
                    _process.Kill();
            }
            Wait.Until(() => !File.Exists(LinkPath), 3000);
            if (File.Exists(LinkPath))
                File.Delete(LinkPath);
        }
    }
}
