/*
 * Holds the settings shared by the panel and the service, and persists them as XML through one
 * shared XmlSerializer. Every public field is written: one list of directory roots and one group
 * of switches each for movies and series. The static path and serializer are not written. Load and
 * Save read and write the whole object at once.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;

using Drameza.Classes;

namespace Drameza.Helpers
{
    /// <summary>
    /// Settings shared by the panel and the service, kept in Config.xml next to the executable.
    /// </summary>
    [Serializable]
    public class Config
    {
        public ObservableCollection<DirectoryLocation> mFileNames = new ObservableCollection<DirectoryLocation>();
        public ObservableCollection<DirectoryLocation> sFileNames = new ObservableCollection<DirectoryLocation>();

        public bool mRenameFolders;
        public bool mRenameSortFolders;
        public bool mRenameMarksFolders;
        public bool mRenameFiles;
        public bool mMoveSeparateFiles;
        public bool mArtworkFolder;

        public bool sRenameFolders;
        public bool sRenameSortFolders;
        public bool sRenameMarksFolders;
        public bool sSeasonFolders;
        public bool sRenameFiles;
        public bool sMoveSeparateFiles;
        public bool sArtworkFolder;

        public bool metaWmcMovies;
        public bool metaWmcSeries;
        public bool metaXbmcMovies;
        public bool metaXbmcSeries;

        public bool versionCheck;
        public bool toSave;
        public string skin = "Skins/DarkOrange.xaml";
        public string appPath = string.Empty;

        /// <summary>
        /// The file sits beside the assembly, so the settings follow the executable rather than the
        /// working directory.
        /// </summary>
        private static string path = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "Config.xml");
        static XmlSerializer ser = new XmlSerializer(typeof(Config));

        /// <returns>The saved settings, or null when none are saved or the file can't be read</returns>
        public static Config Load()
        {
            try
            {
                using (FileStream fs = new FileStream(Config.path, FileMode.Open, FileAccess.Read))
                {
                    // XmlSerializer first builds the object with its parameterless constructor, so
                    // fields absent from an older file keep their initial values, such as the
                    // default skin.
                    return (Config)Config.ser.Deserialize(fs);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Save(Config configuration)
        {
            // FileMode.Create truncates an existing file; unlike Load, Save lets its errors reach
            // the caller.
            using (FileStream fs = new FileStream(Config.path, FileMode.Create))
            {
                Config.ser.Serialize(fs, configuration);
            }
        }

        /// <summary>
        /// Refreshes the size and count of every movie and series root.
        /// </summary>
        public static Config DirectoryRefresh(Config configuration)
        {
            // Each location is recounted in place, and the same instance is returned.
            foreach (DirectoryLocation location in configuration.mFileNames)
                location.Recount();
            foreach (DirectoryLocation location in configuration.sFileNames)
                location.Recount();
            return configuration;
        }
    }
}
