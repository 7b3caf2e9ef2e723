/*
 * Fetches one RemoteFile over HTTP without blocking the window. It shows the percentage in the
 * given progress bar and label. After a successful finish it raises Callback on a background
 * thread about one second later. UpdateController chains its steps by subscribing the next step to
 * Callback before each download starts.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace BravaLin
{
    public class FileDownloader
    {
        public delegate void CallbackEventHandler();
        /// <summary>
        /// Completed calls this directly with no null check, so a handler must be attached before
        /// DownloadFile runs.
        /// </summary>
        public event CallbackEventHandler Callback;

        public string Url { get; set; }

        private ProgressBar Progress { get; set; }
        private Label StatusText { get; set; }
        private RemoteFile RemoteFile { get; set; }

        private Stopwatch sw = new Stopwatch();

        private WebClient webClient;

        public FileDownloader(string Url, ProgressBar Progress, Label StatusText)
        {
            this.Url = Url;
            this.Progress = Progress;
            this.StatusText = StatusText;
        }

        /// <summary>
        /// The source is Url/FolderName/FileName.Type and the target is folder/FileName.Type. For
        /// example, RemoteFile("lib", "lib_versions", "txt") is fetched from Url +
        /// "/lib/lib_versions.txt" and written as folder + "/lib_versions.txt".
        /// </summary>
        public void DownloadFile(RemoteFile remoteFile, string folder)
        {
            this.RemoteFile = remoteFile;

            using (webClient = new WebClient())
            {
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);

                var uri = new Uri(Url + "/" + RemoteFile.FolderName + "/" + RemoteFile.GetFile());

                sw.Start();

                try
                {
                    // Started on the window's thread, so that the progress events update it there
                    Progress.Invoke(new Action(() => webClient.DownloadFileAsync(uri, folder + "/" + RemoteFile.GetFile())));
                }
                catch (Exception ex)
                {
                    // Only failures in starting the transfer are shown here. Failures during the
                    // transfer arrive in Completed as e.Error.
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Progress.Value = e.ProgressPercentage;
            StatusText.Text = "Downloading Update " + RemoteFile.FileName + " (" + e.ProgressPercentage.ToString() + "%)";
        }

        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            sw.Reset();

            // On error, the message is shown and Callback is never raised, so the update chain
            // stops at this step. A cancelled download also raises nothing.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
            }
            else if (e.Cancelled == false)
            {
                Progress.Value = 100;
                StatusText.Text = "Download Complete - Installing ...";
                // The callback runs on this new thread, not on the window's thread. Handlers that
                // touch controls must therefore marshal through Invoke, as UpdateController does
                // for its label.
                new Thread(() =>
                {
                    // As a background thread, it does not keep the process alive if the
                    // application exits during the one-second wait.
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(1000);
                    Callback();
                }).Start();
            }
        }
    }
}
