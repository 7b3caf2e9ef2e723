/*
 * Downloads one named file over FTP, using the stored address and credentials, into a local folder
 * under the same file name. The transfer is passive and binary.
 */
using System.IO;
using System.Net;

namespace BravaLin
{
    public class FTPHandler
    {
        public string Url { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        public FTPHandler(string Url, string User, string Password)
        {
            this.Url = Url;
            this.User = User;
            this.Password = Password;
        }

        /// <summary>
        /// Requests Url + "/" + file. Returns true only after the whole stream has been copied.
        /// Network, login and disk failures are not turned into false; they propagate as
        /// exceptions.
        /// </summary>
        public bool DownloadFile(string file, string folder)
        {
            var request = (FtpWebRequest)WebRequest.Create(Url + "/" + file);
            request.KeepAlive = true;
            request.UsePassive = true;
            request.UseBinary = true;

            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential(User, Password);

            using (var response = (FtpWebResponse)request.GetResponse())
            {
                using (var responseStream = response.GetResponseStream())
                {
                    // File.Create overwrites any existing file of that name in the folder.
                    using (var writer = File.Create(folder + "/" + file))
                    {
                        responseStream.CopyTo(writer);
                        writer.Flush();
                        return true;
                    }
                }
            }
        }
    }
}
