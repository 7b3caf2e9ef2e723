/*
 * Builds a throwaway installation for end-to-end updater tests. A temporary root holds a GalsaVel
 * folder with a copy of the built updater and a config that points at a local python3 http.server.
 * Beside it sits a server folder that tests fill through Serve and ServeZip. The constructor
 * starts the server and blocks until its port accepts connections. Every process launched here is
 * tracked so that Dispose can kill it before deleting the root. Requests reads the server's log
 * back, and the static helpers wait on ports, windows and conditions for at most a minute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BravaLin.Tests
{
    /// <summary>
    /// A GalsaVel folder of its own holding a copy of the built BravaLin.exe, whose BravaLin.exe.config
    /// points at a local update server (python3 -m http.server) on a folder of its own.
    /// </summary>
    sealed class Install : IDisposable
    {
        public static readonly string Build = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BravaLin.exe");
        /// <summary>
        /// Resolved four directory levels above the test output folder; Start puts it ahead of the
        /// system folders on PATH.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        public readonly string Folder;
        /// <summary>
        /// Each instance gets its own temporary root, so the folders and server log of one test
        /// never mix with another's; Dispose deletes it whole.
        /// </summary>
        private readonly string root = NewFolder();
        private readonly StringBuilder serverLog = new StringBuilder();
        private readonly List<Process> started = new List<Process>();

        public Install(string updaterName = "BravaLin.exe")
        {
            Folder = Directory.CreateDirectory(Path.Combine(root, "GalsaVel")).FullName;
            File.Copy(Build, PathOf(updaterName));
            int port = FreePort();
            string server = "http://127.0.0.1:" + port;
            // Both settings name the same server: URL points at posfront/ and INSTALLURL at
            // installer/, matching the paths tests pass to Serve.
            File.WriteAllText(PathOf("BravaLin.exe.config"), "<configuration><appSettings>" +
                "<add key=\"URL\" value=\"" + server + "/posfront\" /><add key=\"INSTALLURL\" value=\"" + server + "/installer\" />" +
                "</appSettings></configuration>");
            Directory.CreateDirectory(Path.Combine(root, "server"));
            // http.server writes its request log to standard error, which Start collects into
            // serverLog, and -u stops Python from buffering it. The server runs in root and serves
            // the server folder.
            started.Add(Start("/usr/bin/python3", "-u -m http.server " + port + " --bind 127.0.0.1 -d server", root, serverLog));
            // Blocks until the port accepts connections, so the updater started next never meets a
            // closed port.
            WaitForPort(port);
        }

        /// <summary>The paths the update server was asked for.</summary>
        public string[] Requests
        {
            get
            {
                lock (serverLog)
                {
                    // An http.server log line holds the address, two dashes, a bracketed time
                    // containing one space, then the quoted request. Splitting on spaces therefore
                    // puts "GET at index 5 and the path at index 6. The lock matches the one the
                    // log handler takes.
                    return serverLog.ToString().Split('\n').Where(line => line.Contains("\"GET ")).Select(line => line.Split(' ')[6]).ToArray();
                }
            }
        }

        public string PathOf(string relative) => Path.Combine(Folder, relative);

        public static string Write(string path, byte[] content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        public string Write(string relative, string text) => Write(PathOf(relative), Encoding.ASCII.GetBytes(text));

        public string Serve(string relative, byte[] content) => Write(Path.Combine(root, "server", relative), content);

        public string Serve(string relative, string text) => Serve(relative, Encoding.ASCII.GetBytes(text));

        /// <summary>Serves a zip of the given entries, given as name, text, name, text...</summary>
        public void ServeZip(string relative, params string[] entries)
        {
            var zipped = new MemoryStream();
            using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create))
            {
                // Steps over name and text pairs, so entries must hold an even count.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                    {
                        writer.Write(entries[i + 1]);
                    }
                }
            }
            // Disposing the archive above writes its central directory, so the bytes are read only
            // after that.
            Serve(relative, zipped.ToArray());
        }

        /// <summary>Starts a program of this folder under Mono, as GalsaVel starts BravaLin.exe.</summary>
        public Process Run(string program, string arguments)
        {
            // Runs from Folder, so a relative program name and the config beside it are found
            // there.
            started.Add(Start("mono", program + " " + arguments, Folder));
            return started.Last();
        }

        /// <summary>Starts a copy of sleep under the given process name.</summary>
        public Process StartProcessNamed(string name)
        {
            // The copy carries the requested name, so it shows under that process name while
            // sleeping 120 seconds.
            File.Copy("/bin/sleep", PathOf(name));
            started.Add(Start(PathOf(name), "120", Folder));
            return started.Last();
        }

        public void Dispose()
        {
            // Processes that already ended are skipped, and the rest are killed and awaited before
            // the root is deleted.
            foreach (var process in started.Where(process => !process.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(root, true);
        }

        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bravalin-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Starts a program with stubs/ on PATH, its error output going to the log if one is given.</summary>
        public static Process Start(string program, string arguments, string folder, StringBuilder log = null)
        {
            // Standard error is redirected only when a log will read it.
            var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = log != null };
            info.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + info.EnvironmentVariables["PATH"];
            // Lets Mono match file paths case-insensitively.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            if (log != null)
            {
                process.ErrorDataReceived += (sender, e) => { lock (log) { log.AppendLine(e.Data); } };
                process.BeginErrorReadLine();
            }
            return process;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused loopback port, and stopping the listener
            // frees it for the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            WaitUntil(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) { return true; }
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "a server on port " + port);
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 200 ms and fails the test once a minute has passed, which comes to about
            // 300 checks instead of a hang.
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 60, "waited a minute for " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>The id of the first visible X window whose name matches the pattern.</summary>
        public static string WaitForWindow(string pattern)
        {
            string window = "";
            // The lambda stores xdotool's output in window, and empty output means no matching
            // visible window yet. The ids come one per line, and the first one is returned.
            WaitUntil(() => (window = Xdotool("search --onlyvisible --name \"" + pattern + "\"")) != "", "a window " + pattern);
            return window.Split('\n')[0];
        }

        public static string Xdotool(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to its end before WaitForExit, so xdotool never blocks
                // on a full pipe.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }
    }
}
