/*
 * File and folder helpers used by the update chain: moving with replacement, deletion, extraction,
 * existence checks and recursive folder removal. MoveRenameFile and RemoveFile do nothing when the
 * source is absent. Otherwise they poll IsFileReady until the file can be opened exclusively, so
 * they wait on files still held by a running process. The folder helpers swallow every exception.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace BravaLin
{
    class FileHandler
    {
        /// <summary>
        /// Leaves only once IsFileReady returns true; a file that stays locked or empty keeps the
        /// loop polling. The destination is deleted first because File.Move does not overwrite.
        /// </summary>
        public void MoveRenameFile(string FromPath, string ToPath)
        {
            bool notMoved = true;

            if (!File.Exists(FromPath))
            {
                return;
            }

            while (notMoved)
            {
                if (IsFileReady(FromPath))
                {
                    if (File.Exists(ToPath))
                    {
                        File.Delete(ToPath);
                    }
                    File.Move(FromPath, ToPath);
                    notMoved = false;
                }
            }
        }

        /// <summary>
        /// Moves only the top-level files, not subfolders, replacing same-named files in toPath.
        /// Any failure ends the loop silently, and files already moved stay moved.
        /// </summary>
        public void MoveAllFilesFromDir(string fromPath, string toPath)
        {
            try
            {
                DirectoryInfo Directory = new DirectoryInfo(fromPath);
                foreach (FileInfo file in Directory.GetFiles())
                {
                    MoveRenameFile(file.FullName, toPath + "\\" + file.Name);
                }
            }
            catch (Exception e)
            {
            }
        }

        public void RemoveFile(string file)
        {
            bool notRemoved = true;

            if (!File.Exists(file))
            {
                return;
            }

            while (notRemoved)
            {
                if (IsFileReady(file))
                {
                    File.Delete(file);
                    notRemoved = false;
                }
            }
        }

        /// <summary>
        /// Extracts Path/Zip into Path/Extraction and returns that folder.
        /// ZipFile.ExtractToDirectory throws if a file it would write already exists.
        /// </summary>
        public string Unzip(string Path, string Zip, string Extraction)
        {
            string zPath = Path + "/" + Zip;
            string ePath = Path + "/" + Extraction;

            ZipFile.ExtractToDirectory(zPath, ePath);

            return ePath;
        }

        public bool CheckFileExists(string Folder, string FileName)
        {
            if (File.Exists(Folder + "/" + FileName))
            {
                return true;
            }

            return false;
        }

        public void CreateFolder(string Folder)
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Deletes the files, then each subfolder recursively, then the folder itself. A missing
        /// folder or a locked file ends this silently, possibly after deleting part of the
        /// contents.
        /// </summary>
        public void RemoveFolder(string Folder)
        {
            try
            {
                DirectoryInfo Directory = new DirectoryInfo(Folder);
                foreach (FileInfo file in Directory.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDirectory in Directory.GetDirectories())
                {
                    subDirectory.Delete(true);
                }

                Directory.Delete();
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// True only if the file opens with FileShare.None, meaning no other handle is open on it,
        /// and it is longer than zero bytes. A missing, locked or empty file gives false.
        /// </summary>
        public static bool IsFileReady(string sFilename)
        {
            try
            {
                using (FileStream inputStream = File.Open(sFilename, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    if (inputStream.Length > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
