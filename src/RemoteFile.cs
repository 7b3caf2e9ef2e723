/*
 * Names one file on the download server by folder, base name and extension. FileDownloader builds
 * the URL and local name from these.
 */
using System;

namespace BravaLin
{
    public class RemoteFile
    {
        public string FolderName { get; set; }
        public string Type { get; set; }
        public string FileName { get; set; }

        public RemoteFile(string FolderName, string FileName, string Type)
        {
            this.FileName = FileName;
            this.FolderName = FolderName;
            this.Type = Type;
        }

        private string ConvertVersionToFolder(string Version)
        {
            return Version.Replace(".", "");
        }

        /// <summary>
        /// E.g. FileName "lib" and Type "zip" give "lib.zip".
        /// </summary>
        public string GetFile()
        {
            return FileName + "." + Type;
        }
    }
}
