/*
 * Runs the update as a chain of HTTP downloads, each FileDownloader's Callback starting the next
 * step. The order is GalsaVel.exe from URL/ToVersion, lib_versions.txt, lib.zip only if needed,
 * settings.zip, dll.zip only if needed, and then installation and relaunch. Every file lands in
 * WORKINGDIR/tmp, which is cleared before the chain and after installing. updateFile and
 * IncludeLib are shared between the steps, and each step overwrites updateFile. Before Update,
 * UpdaterSplash calls ValidateUpdater and UpdateAutoUpdate; either can restart the updater itself
 * and exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Win32;

namespace BravaLin
{
    public class UpdateController
    {
        public String FromVersion { get; set; }
        public String ToVersion { get; set; }

        /// <summary>
        /// Starts false and is set by SetIncludeLibFromVersionsFile. It decides both whether
        /// lib.zip and dll.zip are downloaded and whether install requires them.
        /// </summary>
        public Boolean IncludeLib { get; set; }

        private ProgressBar Progress { get; set; }
        private Label StatusText { get; set; }
        private FileHandler filehandler { get; set; }

        /// <summary>
        /// The file of the step in progress. DownloadFileAuto_Callback reads it to find what was
        /// downloaded, so it must not be replaced before that callback runs.
        /// </summary>
        private RemoteFile updateFile { get; set; }

        public UpdateController(string FromVersion, string ToVersion, ProgressBar Progress, Label StatusText)
        {
            this.FromVersion = FromVersion;
            this.ToVersion = ToVersion;
            this.Progress = Progress;
            this.StatusText = StatusText;
            this.filehandler = new FileHandler();
            this.IncludeLib = false;
        }

        /**
         * Update Galsavel
         */
        public void Update()
        {
            // Killed first so that its executable can later be moved into the backup folder.
            CloseGalsaVel();
            try
            {
                filehandler.RemoveFolder(CONSTANTS.TEMPFOLDER);

                FileDownloader filedownloader = new FileDownloader(CONSTANTS.URL, Progress, StatusText);

                // E.g. ToVersion "1.4.0" fetches URL + "/1.4.0/GalsaVel.exe".
                this.updateFile = new RemoteFile(ToVersion, CONSTANTS.GALSAVEL, CONSTANTS.EXECUTABLE);

                filehandler.CreateFolder(CONSTANTS.TEMPFOLDER);

                filedownloader.Callback += DownloadFileGalsaVel_Callback_Lib_Versions;
                filedownloader.DownloadFile(updateFile, CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// When the running file is not EXEDIR\BravaLin.exe, for example when it runs as auto.exe
        /// after a self-update, it copies itself over BravaLin.exe. It then restarts as
        /// BravaLin.exe with the same two versions, exits, and returns true so that no other stage
        /// runs. When it already is BravaLin.exe, it deletes a leftover auto.exe and returns false.
        /// </summary>
        public bool ValidateUpdater()
        {
            string autoUpdater = CONSTANTS.EXEDIR + "BravaLin.exe";


            if (CONSTANTS.EXEPATH != autoUpdater)
            {
                // Copy Current Exe over to Default BravaLin
                try
                {
                    File.Copy(CONSTANTS.EXEPATH, autoUpdater, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                // After about two seconds, this thread starts BravaLin.exe and then exits this
                // process through Close.
                new Thread(() =>
                {
                    Thread.Sleep(2000);
                    Process.Start(new ProcessStartInfo { FileName = CONSTANTS.WORKINGDIR + Path.DirectorySeparatorChar + "BravaLin.exe", Arguments = FromVersion + " " + ToVersion });
                    Close();
                }).Start();

                return true;

            }
            else
            {
                try
                {
                    filehandler.RemoveFile(CONSTANTS.WORKINGDIR + "\\auto.exe");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the server's Last-Modified time for INSTALLURL/auto/auto.exe with the local
        /// BravaLin.exe write time. If the server copy is newer, it starts downloading it and
        /// returns true. Otherwise, or on any failure such as no network, it returns false so that
        /// the normal update can go ahead.
        /// </summary>
        public bool UpdateAutoUpdate()
        {
            try
            {
                Uri url = new Uri(CONSTANTS.INSTALLURL + "/auto/auto.exe");

                HttpWebResponse response = (HttpWebResponse)WebRequest.Create(url).GetResponse();
                response.Close();

                DateTime serverModified = response.LastModified;

                DateTime localModified = File.GetLastWriteTime(CONSTANTS.EXEDIR + "BravaLin.exe");

                if (serverModified > localModified)
                {
                    filehandler.RemoveFolder(CONSTANTS.TEMPFOLDER);

                    FileDownloader filedownloader = new FileDownloader(CONSTANTS.INSTALLURL, Progress, StatusText);

                    this.updateFile = new RemoteFile("auto", "auto", CONSTANTS.EXECUTABLE);

                    filehandler.CreateFolder(CONSTANTS.TEMPFOLDER);

                    filedownloader.Callback += DownloadFileAuto_Callback;
                    filedownloader.DownloadFile(updateFile, CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER);

                    return true;

                }
                return false;
            }
            catch (Exception e)
            {
                return false;
            }

        }

        /// <summary>
        /// Moves tmp/auto.exe to auto.exe, clears tmp and launches auto.exe with the same versions.
        /// That copy's ValidateUpdater then overwrites BravaLin.exe and restarts it, and the
        /// restarted BravaLin.exe deletes auto.exe.
        /// </summary>
        public void DownloadFileAuto_Callback()
        {
            try
            {
                if (filehandler.CheckFileExists(CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER, updateFile.GetFile()))
                {
                    filehandler.MoveRenameFile(CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER + "/" + updateFile.GetFile(), "auto.exe");
                }

                filehandler.RemoveFolder(CONSTANTS.TEMPFOLDER);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            // Runs whether or not the move above succeeded.
            new Thread(() =>
            {
                Thread.Sleep(2000);
                Process.Start(new ProcessStartInfo { FileName = CONSTANTS.WORKINGDIR + Path.DirectorySeparatorChar + "auto.exe", Arguments = FromVersion + " " + ToVersion });
                Close();
            }).Start();



        }

        /// <summary>
        /// Second step: fetches INSTALLURL/lib/lib_versions.txt, which lists the versions that need
        /// new library files.
        /// </summary>
        public void DownloadFileGalsaVel_Callback_Lib_Versions()
        {
            FileDownloader filedownloader = new FileDownloader(CONSTANTS.INSTALLURL, Progress, StatusText);

            this.updateFile = new RemoteFile(CONSTANTS.LIB, CONSTANTS.LIB_VERSIONS, CONSTANTS.TEXT);

            filehandler.CreateFolder(CONSTANTS.TEMPFOLDER);

            filedownloader.Callback += DownloadFileGalsaVel_Callback_Lib_Download;
            filedownloader.DownloadFile(this.updateFile, CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER);
        }

        /// <summary>
        /// Reads one integer per line and skips lines that do not parse. IncludeLib becomes true if
        /// any listed v has from &lt; v &lt;= to. For example, with FromVersion "1.2.0" (120) and
        /// ToVersion "1.4.1" (141), an entry 130 matches and an entry 120 does not. A missing file
        /// or an unparsable version string also sets true. It never sets IncludeLib back to false.
        /// </summary>
        private void SetIncludeLibFromVersionsFile()
        {
            try
            {
                List<int> versions = new List<int>();
                String line = "";
                StreamReader reader = new StreamReader(CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER + "/" + CONSTANTS.LIB_VERSIONS + "." + CONSTANTS.TEXT);
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        versions.Add(int.Parse(line.Trim()));
                    }
                    catch(Exception e)
                    {
                        // Line is invalid integer.
                    }                    
                }
                reader.Close();
                // Keeps only the digits, e.g. "v1.2.0" becomes 120. A string with no digits makes
                // int.Parse throw, which leads to the catch.
                int fromVersion = int.Parse(new string(FromVersion.Where(x => Char.IsDigit(x)).ToArray()));
                int toVersion = int.Parse(new string(ToVersion.Where(x => Char.IsDigit(x)).ToArray()));

                foreach (int version in versions)
                {
                    if(fromVersion < version && toVersion >= version)
                    {
                        IncludeLib = true;
                        break;
                    }
                }
            } catch (Exception e)
            {
                this.IncludeLib = true;
            }
        }

        /** When lib_versions has been downloaded - Determine if need to download lib.zip */
        public void DownloadFileGalsaVel_Callback_Lib_Download()
        {
            // Must run before the branch, since IncludeLib is read both here and in the DLL and
            // install steps.
            SetIncludeLibFromVersionsFile();
            if (this.IncludeLib)
            {
                FileDownloader filedownloader = new FileDownloader(CONSTANTS.INSTALLURL, Progress, StatusText);

                this.updateFile = new RemoteFile(CONSTANTS.LIB, CONSTANTS.LIB, CONSTANTS.COMPRESSION);

                filehandler.CreateFolder(CONSTANTS.TEMPFOLDER);

                filedownloader.Callback += DownloadFileGalsaVel_Callback_Settings_Download;
                filedownloader.DownloadFile(this.updateFile, CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER);
            }
            else
            {
                DownloadFileGalsaVel_Callback_Settings_Download();
            }
        }

        /// <summary>
        /// settings.zip is fetched on every update, unlike lib.zip and dll.zip.
        /// </summary>
        public void DownloadFileGalsaVel_Callback_Settings_Download()
        {
            FileDownloader filedownloader = new FileDownloader(CONSTANTS.INSTALLURL, Progress, StatusText);

            this.updateFile = new RemoteFile(CONSTANTS.SETTINGS, CONSTANTS.SETTINGS, CONSTANTS.COMPRESSION);

            filehandler.CreateFolder(CONSTANTS.TEMPFOLDER);

            filedownloader.Callback += DownloadFileGalsaVel_Callback_DLL_Download;
            filedownloader.DownloadFile(this.updateFile, CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER);
        }

        public void DownloadFileGalsaVel_Callback_DLL_Download()
        {
            if (this.IncludeLib)
            {
                FileDownloader filedownloader = new FileDownloader(CONSTANTS.INSTALLURL, Progress, StatusText);

                this.updateFile = new RemoteFile(CONSTANTS.DLL, CONSTANTS.DLL, CONSTANTS.COMPRESSION);

                filehandler.CreateFolder(CONSTANTS.TEMPFOLDER);

                filedownloader.Callback += DownloadFileGalsaVel_Callback_GalsaVel_Download;
                filedownloader.DownloadFile(this.updateFile, CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER);
            }
            else
            {
                DownloadFileGalsaVel_Callback_GalsaVel_Download();
            }
        }

        /// <summary>
        /// Turns any extraction failure into false. Files written before the failure stay in place.
        /// </summary>
        private bool TryExtract(string archivePath, string destinationPath, bool overrideFiles)
        {
            try
            {
                ExtractZipArchiveToFiles(archivePath, destinationPath, overrideFiles);
                return true;
            }
            catch(Exception e)
            {
                return false;
            }
        }

        private string AsCompression(string name)
        {
            return name + "." + CONSTANTS.COMPRESSION;
        }

        /// <summary>
        /// True if the Java runtime registry key in the given view has a non-empty CurrentVersion.
        /// A missing key throws inside the chain, and that is caught as false.
        /// </summary>
        private bool HasJava(RegistryView view)
        {
            try {
                string value = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey("SOFTWARE\\JavaSoft\\Java Runtime Environment").GetValue("CurrentVersion").ToString();
                return value != null && !"".Equals(value);
            } catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Installs only if every required file is in tmp: the exe and settings.zip, plus lib.zip
        /// and dll.zip when IncludeLib is set. If any is absent, installation is skipped, but tmp
        /// is still cleared and GalsaVel is still relaunched.
        /// </summary>
        public void DownloadFileGalsaVel_Callback_GalsaVel_Download()
        {
            string tempFolder = CONSTANTS.WORKINGDIR + "/" + CONSTANTS.TEMPFOLDER;
            if (filehandler.CheckFileExists(tempFolder, CONSTANTS.POSONEEXE))
            {
                if (!IncludeLib || filehandler.CheckFileExists(tempFolder, AsCompression(CONSTANTS.LIB)))
                {
                    if (filehandler.CheckFileExists(tempFolder, AsCompression(CONSTANTS.SETTINGS)))
                    {
                        if (!IncludeLib || filehandler.CheckFileExists(tempFolder, AsCompression(CONSTANTS.DLL)))
                        {
                            String galsaVelLibPath = CONSTANTS.WORKINGDIR + "/" + CONSTANTS.LIB;

                            if (IncludeLib)
                            {
                                // Replace old lib files with new, once lib.zip is seen to extract whole
                                if (TryExtract(tempFolder + "/" + AsCompression(CONSTANTS.LIB), tempFolder + "/" + CONSTANTS.LIB, true))
                                {
                                    filehandler.RemoveFolder(galsaVelLibPath);
                                    TryExtract(tempFolder + "/" + AsCompression(CONSTANTS.LIB), galsaVelLibPath, true);
                                }

                                // Extracts dll.zip into tmp/dll so that one architecture subfolder
                                // can be picked below.
                                if (TryExtract(tempFolder + "/" + AsCompression(CONSTANTS.DLL), tempFolder + "/" + CONSTANTS.DLL, true))
                                {
                                    // Picks dll/64 when a Java runtime is registered in the 64-bit
                                    // registry view, and dll/32 otherwise.
                                    String dllFilePath = tempFolder + "/" + CONSTANTS.DLL + "/" + (HasJava(RegistryView.Registry64) ? "64" : "32");
                                    // Only the loose files in that subfolder go into lib;
                                    // same-named files there are replaced.
                                    filehandler.MoveAllFilesFromDir(dllFilePath, galsaVelLibPath);
                                }
                            }

                            // Add new settings files, keeping those already here
                            TryExtract(tempFolder + "/" + AsCompression(CONSTANTS.SETTINGS), CONSTANTS.WORKINGDIR, false);
                            filehandler.CreateFolder(CONSTANTS.APPLICATIONBACKUP);

                            // This runs on FileDownloader's background thread, so the label is
                            // updated through Invoke.
                            StatusText.Invoke(new Action(() => StatusText.Text = "Waiting for " + CONSTANTS.POSONEEXE + " to be available..."));

                            // Keeps the old exe as ApplicationBackup/GalsaVel-<FromVersion>.exe,
                            // e.g. "GalsaVel-1.2.0.exe". MoveRenameFile waits until no process
                            // holds it open, and returns at once if it is absent.
                            filehandler.MoveRenameFile(CONSTANTS.POSONEEXE, CONSTANTS.APPLICATIONBACKUP + "/" + CONSTANTS.GALSAVEL + "-" + FromVersion + "." + CONSTANTS.EXECUTABLE);
                            filehandler.MoveRenameFile(tempFolder + "/" + CONSTANTS.POSONEEXE, CONSTANTS.POSONEEXE);

                            // Backslashes make the entry match the usual Windows form, e.g.
                            // "C:\App/lib" becomes "C:\App\lib".
                            RegEdit.TryAddToPath(galsaVelLibPath.Replace("/", "\\"));
                        }
                    }
                }
            }

            filehandler.RemoveFolder(CONSTANTS.TEMPFOLDER);
            StatusText.Invoke(new Action(() => StatusText.Text = "Update complete. Launching GalsaVel..."));

            new Thread(() =>
            {
                // Polls until the new exe exists, is non-empty and can be opened exclusively.
                while (!FileHandler.IsFileReady(CONSTANTS.WORKINGDIR + "\\" + CONSTANTS.POSONEEXE)) { }
                Process p = new Process();

                ProcessStartInfo info = new ProcessStartInfo();
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.FileName = "cmd.exe";
                // The path is quoted so that a WORKINGDIR containing spaces reaches cmd as one
                // argument.
                info.Arguments = "/C \"" + CONSTANTS.WORKINGDIR + "\\" + CONSTANTS.POSONEEXE + "\"";
                p.StartInfo = info;
                p.Start();

                Close();
            }).Start();
        }

        /// <summary>
        /// Extracts entry by entry, unlike ZipFile.ExtractToDirectory, so that existing files can
        /// be either replaced or kept.
        /// </summary>
        private void ExtractZipArchiveToFiles(string archivePath, string destinationPath, bool overrideFiles)
        {
            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                foreach (ZipArchiveEntry file in archive.Entries)
                {
                    ExtractZipFileToFile(file, destinationPath, overrideFiles);
                }
            }
        }

        private void ExtractZipFileToFile(ZipArchiveEntry file, string destinationPath, bool overrideFiles)
        {
            // Entry paths are relative, e.g. "conf/app.ini" under WORKINGDIR becomes
            // WORKINGDIR/conf/app.ini.
            string completeFileName = Path.Combine(destinationPath, file.FullName);

            Directory.CreateDirectory(Path.GetDirectoryName(completeFileName));

            // Entries ending in '/' or '\\' are folders and only get their directory created. With
            // overrideFiles false, an existing file is kept as it is.
            if (!IsDirectory(completeFileName) && (overrideFiles || !File.Exists(completeFileName)))
                file.ExtractToFile(completeFileName, overrideFiles);
        }

        private bool IsDirectory(string name)
        {
            var length = name.Length;
            return length > 0 && (name[length - 1] == '/' || name[length - 1] == '\\');
        }

        /// <summary>
        /// Application.MessageLoop applies to the calling thread. From the background threads above
        /// it is false, so the process ends through Environment.Exit with code 1.
        /// </summary>
        private void Close()
        {
            if (Application.MessageLoop)
            {
                Application.Exit();
            }
            else
            {
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// A failure on one process, such as access denied, ends the loop, and any remaining
        /// processes are left running.
        /// </summary>
        private void CloseGalsaVel() {
            try
            {
                var galsaVelProcesses = Process.GetProcessesByName("galsavel");

                foreach (var galsaVel in galsaVelProcesses)
                {
                    galsaVel.Kill();
                }
            }
            catch(Exception e) { }
            
        }
    }
}
