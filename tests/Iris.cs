/*
 * Runs the IRIS console program in a given folder for one test, after writing samples.csv there,
 * and gathers its standard output lines. Trigger writes the empty trigger file that the program
 * polls for, WireTo calls Trigger each time a gate actuator opens, and WaitFor polls the gathered
 * lines until one starts with a given text. The constructor returns only after the program's
 * startup line, which it prints after writing any missing ini and creating its logistics, result
 * and table folders. Dispose kills the process by its id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ELBELIA.Devices.HM800.Modules.Actuators;

namespace PolytecNir.Tests
{
    /// <summary>Runs the NIR stand-in (stubs/IRIS) for a test and stops it by its process id.</summary>
    public sealed class Iris : IDisposable
    {
        /// <summary>
        /// Two scans of two constituents each; the program serves them in turn, one per trigger, so
        /// the first trigger reports Protein 12.31 and Moisture 13.42 with 38 of 40 spectra, which
        /// the program writes as Used% 100 * 38 / 40 = 95.
        /// </summary>
        public const string Samples = "scan,numspec,numspecok,name,value,u,h,s\n" +
                                      "1,40,38,Protein,12.31,0.82,0.21,1.10\n1,40,38,Moisture,13.42,0.51,0.33,0.92\n" +
                                      "2,40,40,Protein,11.87,0.79,0.25,1.05\n2,40,40,Moisture,14.05,0.48,0.30,0.88\n";

        private readonly List<string> _output = new List<string>();
        private readonly int _processId;

        public Iris(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "samples.csv"), Samples);
            // The folder is quoted so a path with spaces reaches the program as one argument.
            var process = Process.Start(new ProcessStartInfo(Launcher, "\"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (s, e) =>
            {
                // A null line marks the end of the output stream and is not recorded.
                if (e.Data == null) return;
                lock (_output) _output.Add(e.Data);
            };
            process.BeginOutputReadLine();
            _processId = process.Id;
            WaitFor("IRIS stand-in running");
        }

        /// <summary>The stand-in's native launcher, built with the solution.</summary>
        public static string LauncherFolder => Directory.GetDirectories(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "IRIS", "bin"), "*", SearchOption.AllDirectories)
            .Where(d => File.Exists(Path.Combine(d, "IRIS"))).OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, "IRIS"))).First();

        /// <summary>
        /// LauncherFolder goes up four levels from the test output folder to stubs/IRIS/bin and
        /// picks the newest-built folder holding a file named IRIS; First throws when none is
        /// built.
        /// </summary>
        public static string Launcher => Path.Combine(LauncherFolder, "IRIS");

        public string Folder { get; }
        public string Ini => Path.Combine(Folder, "PredOnline.ini");

        public List<string> Output
        {
            // A copy is returned under the lock, so callers can enumerate it while the output
            // handler keeps adding lines on another thread.
            get { lock (_output) return _output.ToList(); }
        }

        /// <summary>The trigger cable: HOP scans once for each signal.</summary>
        public void Trigger()
        {
            // The program deletes the file before scanning, so two triggers written between two of
            // its 20 ms polls give only one scan.
            File.WriteAllText(Path.Combine(Folder, "trigger"), string.Empty);
        }

        public void WireTo(GateActuator actuator)
        {
            actuator.Opened += (s, e) => Trigger();
        }

        public string WaitFor(string start, int count = 1, int timeoutMilliseconds = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMilliseconds)
            {
                var lines = Output.Where(l => l.StartsWith(start)).ToList();
                // Returns the count-th matching line, so count 2 waits for a second "took plot.us"
                // even when the first is already there.
                if (lines.Count >= count) return lines[count - 1];
                Thread.Sleep(20);
            }
            // The message carries all output so far, which shows what the program printed instead.
            throw new TimeoutException($"IRIS did not print '{start}' {count} time(s): " + string.Join(" | ", Output));
        }

        public static void Stop(int processId)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which the
                // catch ignores, so stopping an already exited program is allowed.
                var process = Process.GetProcessById(processId);
                process.Kill();
                process.WaitForExit();
            }
            catch (ArgumentException)
            {
            }
        }

        public void Dispose()
        {
            Stop(_processId);
        }
    }
}
