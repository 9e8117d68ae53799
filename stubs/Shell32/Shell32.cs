// Stand-in for the Windows Shell's Shell32 COM library, which does not exist off Windows. It holds
// only what FileSystem.FileVideoDuration calls; the length column (27) is read with TagLibSharp.
using System;
using System.IO;

namespace Shell32
{
    public class Shell
    {
        public Folder NameSpace(string path)
        {
            return new Folder(path);
        }
    }

    public class Folder
    {
        private string path;

        public Folder(string path)
        {
            this.path = path;
        }

        public FolderItem ParseName(string name)
        {
            return new FolderItem(Path.Combine(path, name));
        }

        /// <summary>
        /// Column 27 is the media length as "hh:mm:ss"; a file TagLib can't read, or any other
        /// column, gives an empty string.
        /// </summary>
        public string GetDetailsOf(FolderItem item, int column)
        {
            if (column != 27)
                return string.Empty;
            try
            {
                using (TagLib.File file = TagLib.File.Create(item.Path))
                {
                    TimeSpan duration = file.Properties.Duration;
                    return string.Format("{0:00}:{1:00}:{2:00}", (int)duration.TotalHours, duration.Minutes, duration.Seconds);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    public class FolderItem
    {
        public string Path;

        public FolderItem(string path)
        {
            this.Path = path;
        }
    }
}
