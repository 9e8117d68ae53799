/*
 * Static helpers over System.IO that mostly catch exceptions and report success as a bool, so
 * callers such as Movie.Handle branch on the result instead of handling errors. They cover
 * creating, renaming, moving and deleting files and folders, appending text with retries, sorting
 * files by extension, reading a video's duration from the Windows shell and downloading an image.
 * Several helpers call each other: rename deletes the target first, write falls back to append,
 * and the image download finishes with a rename.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;

namespace Drameza.Helpers
{
    /// <summary>
    /// Most methods catch only some exception types; see each method for which errors still reach
    /// the caller.
    /// </summary>
    public static class FileSystem
    {
        public static bool DirectoryCreate(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Fails when the two paths match ignoring case. An existing target is deleted with all its
        /// contents before the move. A missing source still returns true because nothing throws.
        /// </summary>
        public static bool DirectoryRename(string path, string target) {
            if (path.ToLower() == target.ToLower())
                return false;

            try
            {
                if (Directory.Exists(path))
                {
                    DirectoryDelete(target);
                    Directory.Move(path, target);
                    if (Directory.Exists(target))
                    {
                        DirectoryDelete(path);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes recursively; returns false both when the folder is missing and when deletion
        /// fails.
        /// </summary>
        public static bool DirectoryDelete(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        public static void DirectoryCopy()
        {
        }

        /// <summary>
        /// Tests if a path exists.
        /// </summary>
        /// <param name="path">Path to check</param>
        /// <returns>True / false</returns>
        public static bool DirectoryExists(string path)
        {
            if (Directory.Exists(path))
                return true;

            return false;
        }

        /// <summary>
        /// Goes only by file extension, through every subfolder, and returns false for a missing
        /// folder.
        /// </summary>
        public static bool DirectoryHasVideoFiles(string path)
        {
            if (!DirectoryExists(path))
                return false;

            string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            foreach (string file in files) {
                if (FileIsVideo(file))
                    return true;
            }
            return false;
        }

        public static DirectoryInfo[] DirectorySubdirectories(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            DirectoryInfo[] dirs = dir.GetDirectories();
            return dirs;
        }

        public static FileInfo[] DirectorySubfiles(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            FileInfo[] files = dir.GetFiles();
            return files;
        }

        /// <summary>
        /// Total bytes of all files in every subfolder; access errors are not caught.
        /// </summary>
        public static long DirectoryLongSize(string path) {

            DirectoryInfo d = new DirectoryInfo(path);
            long bytes = d.EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length);

            return bytes;
        }

        /// <summary>
        /// The size is divided as a whole number, so fractions are lost: 5,000,000 bytes becomes
        /// 4882 KB and then "4 MB". The loop stops at GB.
        /// </summary>
        public static string DirectorySize(string path)
        {
            DirectoryInfo d = new DirectoryInfo(path);
            long bytes = d.EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length);
            string[] Suffix = { "B", "KB", "MB", "GB" };
            int i;
            for (i = 0; bytes >= 1024 && (i + 1) < Suffix.Length; ++i)
            {
                bytes /= 1024;
            }
            return String.Format("{0:0.##} {1}", bytes, Suffix[i]);
        }

        /// <summary>
        /// Same scaling as DirectorySize, for a given byte count; for example, 1536 gives "1 KB".
        /// </summary>
        public static string BeautifySize(long len) {
            string[] Suffix = { "B", "KB", "MB", "GB" };
            int i;
            for (i = 0; len >= 1024 && (i + 1) < Suffix.Length; ++i)
            {
                len /= 1024;
            }
            return String.Format("{0:0.##} {1}", len, Suffix[i]);
        }

        /// <summary>
        /// Creates an empty file only when none exists. With replace set, it deletes the existing
        /// file and calls itself again; when that delete fails, it returns false. Errors are
        /// swallowed and give false.
        /// </summary>
        public static bool FileCreate(string path, bool replace)
        {
            // Use a try block to catch IOExceptions, to
            // handle the case of the file already being
            // opened by another process.
            try
            {
                if (path != null && File.Exists(path) == false)
                {
                    using (File.Create(path)) { };
                    return true;
                }
                else if (replace == true)
                {
                    if (FileDelete(path)) {
                        return FileCreate(path, true);
                    }
                }
            }
            catch (System.Exception) { }

            return false;
        }

        /// <summary>
        /// Unlike FileMove, an existing target is deleted first, so a rename overwrites. It returns
        /// false when the source is missing or the names match ignoring case.
        /// </summary>
        public static bool FileRename(string path, string target)
        {
            if (path.ToLower() == target.ToLower())
                return false;

            try
            {
                if (File.Exists(path))
                {
                    FileDelete(target);
                    File.Move(path, target);
                    FileDelete(path);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Refuses when the target already exists, so it never overwrites; Movie.Handle relies on
        /// this to avoid losing a file that is already in place.
        /// </summary>
        public static bool FileMove(string path, string target) {
            if (path.ToLower() == target.ToLower())
                return false;

            try
            {
                if (File.Exists(path) && File.Exists(target) == false)
                {
                    File.Move(path, target);
                    FileDelete(path);
                    return true;
                }

                return false;
            }
            catch (Exception exc)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes a file if existing
        /// </summary>
        /// <param name="path">Path to file</param>
        /// <returns>True / false</returns>
        public static bool FileDelete(string path)
        {
            // Only IOException is caught; other errors, such as denied access, still reach the
            // caller.
            if (path != null && File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    return true;
                }
                catch (IOException) { }
            }

            return false;
        }

        /// <summary>
        /// Appends one line, creating the file first if needed; after a failure it waits half a
        /// second and hands over to FileAppend with its default retry count.
        /// </summary>
        public static bool FileWrite(string path, string text)
        {
            if (path != null)
            {
                FileCreate(path, false);
                try
                {
                    using (StreamWriter writer = new StreamWriter(path, true))
                    {
                        writer.WriteLine(text);
                    }

                    return true;
                }
                catch (Exception exc)
                {
                    System.Threading.Thread.Sleep(500);
                    return FileAppend(path, text);
                }
            }

            return false;
        }

        /// <summary>
        /// A file that can't be written is tried again every half second, as many times as tries.
        /// </summary>
        public static bool FileAppend(string path, string text, int tries = 10)
        {
            if (path != null)
            {
                FileCreate(path, false);
                try
                {
                    using (StreamWriter writer = new StreamWriter(path, true))
                    {
                        writer.WriteLine(text);
                    }
                    return true;
                }
                catch (Exception exc)
                {
                    System.Threading.Thread.Sleep(500);
                    // With the default of 10, there are at most ten attempts, with a half-second
                    // pause after each failure, which is about five seconds before giving up.
                    if (tries > 1)
                        return FileAppend(path, text, tries - 1);
                }
            }

            return false;
        }

        /// <summary>
        /// Tests if a file exists
        /// </summary>
        /// <param name="path">Path to check</param>
        /// <returns>True / False</returns>
        public static bool FileExists(string path)
        {
            if (File.Exists(path))
                return true;

            return false;
        }

        /// <summary>
        /// The file counts as locked when it cannot be opened for exclusive read-write; only
        /// IOException is treated as locked, and other errors propagate.
        /// </summary>
        public static bool FileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return false;
        }

        /// <summary>
        /// Compares the extension without regard to case against a fixed list of five, so the file
        /// contents are never checked.
        /// </summary>
        public static bool FileIsVideo(string path)
        {
            string[] extensions = { ".AVI", ".MP4", ".DIVX", ".WMV", ".MKV" };

            return (-1 != Array.IndexOf(extensions, Path.GetExtension(path).ToUpperInvariant()));
        }

        public static bool FileIsSubtitle(string path)
        {
            string[] extensions = { ".SUB", ".SRT" };

            return (-1 != Array.IndexOf(extensions, Path.GetExtension(path).ToUpperInvariant()));
        }

        /// <summary>
        /// Matches the two metadata suffixes that Movie.Handle writes, ignoring case and
        /// surrounding whitespace.
        /// </summary>
        public static bool FileIsMeta(string path)
        {
            if (path.ToUpperInvariant().Trim().EndsWith(".NFO"))
                return true;

            if (path.ToUpperInvariant().Trim().EndsWith(".DVDID.XML"))
                return true;

            return false;
        }

        /// <summary>
        /// Reads a details column through the Windows shell COM object; the column index is used as
        /// given.
        /// </summary>
        public static TimeSpan FileVideoDuration(string path)
        {
            try
            {
                TimeSpan duration;
                Shell32.Shell shl = new Shell32.Shell();
                Shell32.Folder fldr = shl.NameSpace(Path.GetDirectoryName(path));
                Shell32.FolderItem itm = fldr.ParseName(Path.GetFileName(path));

                string value = fldr.GetDetailsOf(itm, 27);
                // On a value that cannot be parsed, TryParse yields a zero TimeSpan, which callers
                // treat as an unknown duration.
                TimeSpan.TryParse(value, out duration);
                return duration;
            }
            catch (Exception exc)
            {
                return new TimeSpan();
            }
        }

        /// <summary>
        /// Returns true only when an image was saved to the target; other statuses, content types
        /// and web errors give false. Errors other than WebException are not caught.
        /// </summary>
        public static bool FileDownloadImage(string uri, string path)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                // Redirect statuses are accepted along with OK, and the content type must start
                // with "image".
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Moved || response.StatusCode == HttpStatusCode.Found)
                {
                    if (response.ContentType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each download uses the same fixed temporary file name, so concurrent
                        // downloads would share it.
                        string tmp = Path.GetTempPath();
                        tmp = Path.Combine(tmp, "tmp_drameza_folder.jpg");
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (Stream file = File.Create(tmp))
                            {
                                byte[] buffer = new byte[4096];
                                int bytesRead;

                                do
                                {
                                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                                    file.Write(buffer, 0, bytesRead);

                                } while (bytesRead != 0);
                            }
                        }

                        // FileRename deletes any existing target before moving, so the downloaded
                        // image replaces a file already at path.
                        return FileRename(tmp, path);
                    }
                }
                response.Close();
            }
            catch (System.Net.WebException ex)
            {
            }
            return false;
        }
    }
}
