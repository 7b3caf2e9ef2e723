/*
 * Drives the built updater end to end under Mono. Each test lays out an installation and server
 * files through Install, runs BravaLin.exe with a from-version and a to-version, and then checks
 * the folder, the server's request log or the updater's windows. The served GalsaVel.exe writes
 * its own path beside itself, and AssertUpdated waits for that file, so tests that never await the
 * updater's exit still finish after the update. Dialogs are clicked through xdotool. The last test
 * checks FTPHandler against a local pyftpdlib server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Xunit;

// The tests share one X display, the machine's processes and its registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravaLin.Tests
{
    public class UpdaterTests
    {
        // The served GalsaVel.exe notes the path it was started as.
        private const string NewGalsaVel = "#!/bin/sh\necho \"$0\" > \"$(dirname \"$0\")/started\"\n";

        [Fact]
        public void Without_versions_it_says_so_and_exits_without_downloading()
        {
            using (var install = new Install())
            {
                var updater = install.Run("BravaLin.exe", "");

                // Clicks 5 pixels into the OK window to dismiss the message, and only then is the
                // exit awaited.
                Install.Xdotool("mousemove --window " + Install.WaitForWindow("^OK$") + " 5 5 click 1");

                Assert.True(updater.WaitForExit(30000));
                // Exit code 1 together with an empty request log shows the updater stopped before
                // any download.
                Assert.Equal(1, updater.ExitCode);
                Assert.Empty(install.Requests);
            }
        }

        [Fact]
        public void Splash_kills_GalsaVel_and_javaw_reports_a_failed_download_and_its_close_button_exits()
        {
            using (var install = new Install())
            {
                // These processes must end within ten seconds once the splash appears.
                var galsaVel = install.StartProcessNamed("GalsaVel");
                var javaw = install.StartProcessNamed("javaw");
                var updater = install.Run("BravaLin.exe", "1.0.0 1.1.0");

                string splash = Install.WaitForWindow("^UpdaterSplash$");
                Assert.True(galsaVel.WaitForExit(10000));
                Assert.True(javaw.WaitForExit(10000));

                // The server holds no GalsaVel.exe: the error is shown and the update goes no further.
                Install.Xdotool("mousemove --window " + Install.WaitForWindow("^OK$") + " 5 5 click 1");

                // b_close's middle lies at (356, 15) of the designed 373 x 81 window, which Mono scales to its font.
                var geometry = Install.Xdotool("getwindowgeometry --shell " + splash).Split('\n').Select(line => line.Split('=')).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]));
                // The --shell output is KEY=value lines, turned into a dictionary above.
                // Multiplying before dividing keeps integer precision: for a 400 x 90 window, x =
                // 356*400/373 = 381 and y = 15*90/81 = 16.
                int x = 356 * geometry["WIDTH"] / 373, y = 15 * geometry["HEIGHT"] / 81;
                Install.Xdotool("mousemove --window " + splash + " " + x + " " + y + " click 1");
                Assert.True(updater.WaitForExit(30000));
                Assert.Equal(1, updater.ExitCode);
                // lib_versions.txt is never asked for, so nothing after the failed GalsaVel.exe
                // download ran.
                Assert.DoesNotContain("/installer/lib/lib_versions.txt", install.Requests);
            }
        }

        [Fact]
        public void Update_with_lib_replaces_lib_adds_32_bit_dlls_settings_and_GalsaVel_and_starts_it()
        {
            using (var install = new Install())
            {
                LayOutUpdate(install, "110\n");  // to-version itself counts

                var updater = install.Run("BravaLin.exe", "1.0.0 1.1.0");

                Assert.True(updater.WaitForExit(60000));
                AssertUpdated(install);
                // stale.jar is gone and a.jar comes from lib.zip; with no Java key in the
                // registry, only the 32-bit DLL is added.
                Assert.Equal(new[] { "a.jar", "d32.dll" }, LibFiles(install));
                Assert.Equal("new lib", File.ReadAllText(install.PathOf("lib/a.jar")));
            }
        }

        [Fact]
        public void Update_with_Java_registered_adds_64_bit_dlls_and_keeps_lib_when_lib_zip_is_corrupt()
        {
            const string java = @"SOFTWARE\JavaSoft\Java Runtime Environment";
            try
            {
                // A Java runtime registered under HKLM is what selects the 64-bit DLLs.
                Registry.LocalMachine.CreateSubKey(java).SetValue("CurrentVersion", "1.8");
                using (var install = new Install())
                {
                    // 105 lies within the update range, so lib is due, but the lib.zip served next
                    // replaces the valid archive with text.
                    LayOutUpdate(install, "105\n");
                    install.Serve("installer/lib/lib.zip", "not a zip");

                    Assert.True(install.Run("BravaLin.exe", "1.0.0 1.1.0").WaitForExit(60000));

                    AssertUpdated(install);
                    // stale.jar survives the failed extraction, and d64.dll is added from the 64/
                    // folder of dll.zip.
                    Assert.Equal(new[] { "d64.dll", "stale.jar" }, LibFiles(install));
                }
            }
            finally
            {
                // false keeps cleanup quiet when the key was never created.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\JavaSoft", false);
            }
        }

        [Fact]
        public void Update_without_lib_in_range_leaves_lib_and_an_older_auto_exe_alone()
        {
            using (var install = new Install())
            {
                LayOutUpdate(install, "100\nnot a version\n200\n");  // from-version itself does not count
                string olderAuto = install.Serve("installer/auto/auto.exe", "older updater");
                // Dating the served auto.exe a day before the local BravaLin.exe makes it older,
                // so it must not replace the updater.
                File.SetLastWriteTime(olderAuto, File.GetLastWriteTime(install.PathOf("BravaLin.exe")).AddDays(-1));

                Assert.True(install.Run("BravaLin.exe", "1.0.0 1.1.0").WaitForExit(60000));

                AssertUpdated(install);
                Assert.Equal(new[] { "stale.jar" }, LibFiles(install));
                // With no lib version in range, neither lib.zip nor dll.zip is fetched.
                Assert.DoesNotContain("/installer/lib/lib.zip", install.Requests);
                Assert.DoesNotContain("/installer/dll/dll.zip", install.Requests);
                Assert.Equal(File.ReadAllBytes(Install.Build), File.ReadAllBytes(install.PathOf("BravaLin.exe")));
                Assert.False(File.Exists(install.PathOf("auto.exe")));
            }
        }

        [Fact]
        public void Started_as_auto_exe_it_becomes_BravaLin_exe_which_removes_auto_exe_and_updates()
        {
            // The build is copied in only as auto.exe, so BravaLin.exe must come from it.
            using (var install = new Install("auto.exe"))
            {
                LayOutUpdate(install, "");

                // The exit is not awaited, because AssertUpdated waits for the new GalsaVel.exe to
                // start.
                install.Run("auto.exe", "1.0.0 1.1.0");

                AssertUpdated(install);
                Assert.Equal(File.ReadAllBytes(Install.Build), File.ReadAllBytes(install.PathOf("BravaLin.exe")));
                Assert.False(File.Exists(install.PathOf("auto.exe")));
            }
        }

        [Fact]
        public void A_newer_auto_exe_on_the_server_replaces_BravaLin_exe_before_the_update()
        {
            using (var install = new Install())
            {
                LayOutUpdate(install, "");
                // The appended text makes the served build differ from the local one, so the final
                // comparison shows which copy became BravaLin.exe.
                byte[] served = File.ReadAllBytes(Install.Build).Concat(Encoding.ASCII.GetBytes("served build")).ToArray();
                File.SetLastWriteTime(install.PathOf("BravaLin.exe"), DateTime.Now.AddDays(-2));
                // The local copy is dated two days back and the served one a single day back, so
                // the served auto.exe is the newer.
                File.SetLastWriteTime(install.Serve("installer/auto/auto.exe", served), DateTime.Now.AddDays(-1));

                install.Run("BravaLin.exe", "1.0.0 1.1.0");

                AssertUpdated(install);
                Assert.Equal(served, File.ReadAllBytes(install.PathOf("BravaLin.exe")));
                Assert.False(File.Exists(install.PathOf("auto.exe")));
            }
        }

        [Fact]
        public void FTP_download_writes_the_file_and_a_missing_one_throws()
        {
            string served = Install.NewFolder(), folder = Install.NewFolder();
            // All 256 byte values, so any byte altered by a text-mode transfer fails the
            // comparison.
            byte[] binary = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(served, "prices.dat"), binary);
            int port = Install.FreePort();
            // The log builder is thrown away; passing it only redirects and drains the server's
            // error output.
            var ftp = Install.Start("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -d .", served, new StringBuilder());
            try
            {
                Install.WaitForPort(port);
                var handler = new FTPHandler("ftp://127.0.0.1:" + port, "anonymous", "");

                Assert.True(handler.DownloadFile("prices.dat", folder));
                Assert.Equal(binary, File.ReadAllBytes(Path.Combine(folder, "prices.dat")));

                // A missing remote file raises WebException and leaves no partial file behind.
                Assert.Throws<WebException>(() => handler.DownloadFile("missing.txt", folder));
                Assert.False(File.Exists(Path.Combine(folder, "missing.txt")));
            }
            finally
            {
                // The server is killed and both folders removed even when an assertion fails.
                ftp.Kill();
                Directory.Delete(served, true);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>Serves version 1.1.0 with the given lib_versions.txt, beside GalsaVel 1.0.0 and a stale lib/.</summary>
        private static void LayOutUpdate(Install install, string libVersions)
        {
            // Paths follow the config: posfront/ holds version 1.1.0 of GalsaVel.exe, and
            // installer/ holds the lib, dll, settings and auto files.
            install.Serve("posfront/1.1.0/GalsaVel.exe", NewGalsaVel);
            install.Serve("installer/lib/lib_versions.txt", libVersions);
            install.ServeZip("installer/lib/lib.zip", "a.jar", "new lib");
            // dll.zip keeps the 64-bit and 32-bit DLLs in separate folders, and each test expects
            // only one of them in lib/.
            install.ServeZip("installer/dll/dll.zip", "64/d64.dll", "64-bit", "32/d32.dll", "32-bit");
            install.ServeZip("installer/settings/settings.zip", "settings.ini", "till=1", "conf/printer.cfg", "port=1");
            install.Write("GalsaVel.exe", "GalsaVel 1.0.0");
            install.Write("lib/stale.jar", "stale");
            install.Write("settings.ini", "till=7");  // kept; the entries after it are still added
        }

        /// <summary>Waits until the new GalsaVel.exe is started through cmd.exe, then checks the installation.</summary>
        private static void AssertUpdated(Install install)
        {
            Install.WaitUntil(() => File.Exists(install.PathOf("started")), "the updated GalsaVel.exe to start");
            // The marker holds $0, which shows that GalsaVel.exe was launched by its full path in
            // the installation folder.
            Assert.Equal(install.PathOf("GalsaVel.exe"), File.ReadAllText(install.PathOf("started")).Trim());
            Assert.Equal(NewGalsaVel, File.ReadAllText(install.PathOf("GalsaVel.exe")));
            // The replaced 1.0.0 executable is kept under ApplicationBackup, with its version in
            // the name.
            Assert.Equal("GalsaVel 1.0.0", File.ReadAllText(install.PathOf("ApplicationBackup/GalsaVel-1.0.0.exe")));
            Assert.Equal("till=7", File.ReadAllText(install.PathOf("settings.ini")));
            Assert.Equal("port=1", File.ReadAllText(install.PathOf("conf/printer.cfg")));
            // The temporary download folder must be removed once the update completes.
            Assert.False(Directory.Exists(install.PathOf("tmp")));
        }

        private static string[] LibFiles(Install install)
        {
            // Names are sorted so the comparison does not depend on directory listing order.
            return Directory.GetFiles(install.PathOf("lib")).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }
    }
}
