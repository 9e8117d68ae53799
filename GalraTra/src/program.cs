/*
 * Runs as a Windows service that keeps a catalogue of movies and series found under configured
 * root folders and processes each entry in turn. On start it posts a one-off JSON report about the
 * machine, then starts two background threads. The scanner adds new subfolders and long-enough
 * video files under each root every five seconds and drops entries that vanished or fell outside
 * the roots. The parser takes one movie and one series at a rotating index every second, runs
 * GetInfo and Handle on each, then saves the catalogue and reloads the config. Both threads change
 * the collection and the two index fields only while holding the collection lock, and the scanner
 * points each index at the entry it just added.
 */
using System;
using System.Security.Permissions;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Management;
using System.Net;
using System.Globalization;

using Drameza.Classes;
using Drameza.Helpers;

namespace Drameza {
    public class GalraTra : ServiceBase {
        /// <summary>
        /// Field initializers run before the constructor, so the config is read once at
        /// construction; Load may return null, which OnStart replaces with a default Config.
        /// </summary>
        private Config configuration = Config.Load();
        public Collection collection = new Collection();
        /// <summary>
        /// Index of the next movie the parser visits: MoviesScan sets it to a newly added entry,
        /// MoviesParse advances it, and it goes back to 0 once it runs past the end of the list.
        /// </summary>
        int interatorMoviesParser;
        int interatorSeriesParser;
        private Log log;
        private Thread scaner;
        private Thread parser;

        public GalraTra() {
            InitializeComponent();
            this.log = new Log();

            // Restores the catalogue the parser saves on each pass; an unreadable or missing store
            // starts from an empty catalogue instead of failing service construction.
            try { this.collection = Storage.DeserializeCollection(); }
            catch (Exception) { this.collection = new Collection(); }
        }

        protected override void OnStart(string[] args) {
            log.Write("Service started...");

            if (configuration == null)
                configuration = new Config();

            // Any failure of the report, including IUser's WMI queries, is logged and the workers
            // still start.
            try {
                UTF8Encoding encoding = new UTF8Encoding();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                
                IUser request = new IUser();
                string request_json = serializer.Serialize(request);
                // The form body holds a single field, data, whose value is the JSON of IUser's
                // four properties.
                string postData = "data=" + request_json;
                byte[] data = encoding.GetBytes(postData);

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://api.mediacatalog.example/v2/user");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.ContentLength = data.Length;
                using (Stream stream = httpWebRequest.GetRequestStream()) {
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }
                // The response body is never read: only a thrown error, such as the WebException
                // raised for an error status, has any effect, and the catch below logs it.
                httpWebRequest.GetResponse().Close();
            } catch (Exception e) { DramezaException.Handle(e); }
            
            // Both workers are background threads, so they do not keep the process alive once the
            // service host returns.
            scaner = new Thread(new ThreadStart(Scan));
            scaner.IsBackground = true;
            scaner.Start();

            parser = new Thread(new ThreadStart(Parse));
            parser.IsBackground = true;
            parser.Start();
        }

        protected override void OnStop() {
            log.Write("Service ended");
            // Both worker loops run forever and have no exit condition, so Thread.Abort is the
            // only way they end.
            scaner.Abort();
            parser.Abort();
        }

        public void Scan() {
            // Its name is a fresh GUID and Scan never sets it, so each WaitOne returns at its
            // timeout, pacing the loop at one pass every five seconds.
            EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.AutoReset, Guid.NewGuid().ToString());

            while (true) {
                handle.WaitOne(TimeSpan.FromSeconds(5));
                // The parser reads and removes entries by its index, which a scan moves: the two
                // take turns with the catalogue.
                lock (collection) {
                    MoviesScan();
                    SeriesScan();
                }
            }
        }

        /// <summary>
        /// Adds new movie entries found under each movie root, then walks the list backwards and
        /// removes those that no longer belong. Every error, per file or for the whole scan, is
        /// logged rather than thrown.
        /// </summary>
        private void MoviesScan() {
            try {
                foreach (DirectoryLocation fileName in configuration.mFileNames) {
                    var source = fileName.Name;
                    
                    // Quick-scan
                    if (FileSystem.DirectoryExists(source)) {
                        DirectoryInfo[] originalFolders = FileSystem.DirectorySubdirectories(source);

                        if (originalFolders.Count() > 0) {
                            foreach (DirectoryInfo folder in originalFolders) {
                                bool exists = false;
                                foreach (Movie existingFolder in collection.movies) {
                                    // Duplicate check is an exact, case-sensitive comparison of
                                    // the combined path against each stored location, scanning the
                                    // whole list for every candidate.
                                    if (existingFolder.GetLocation() == Path.Combine(source, folder.Name))
                                        exists = true;
                                }
                                if (!exists) {
                                    try {
                                        Movie movie = new Movie(Path.Combine(source, folder.Name), folder.Name);
                                        collection.movies.Add(movie);
                                        // Points the parser at the entry just added, so new items
                                        // are handled on its next pass.
                                        interatorMoviesParser = collection.movies.IndexOf(movie);
                                    } catch (MovieException e) { DramezaException.Handle(e); }
                                }
                            }
                        }

                        FileInfo[] originalFiles = FileSystem.DirectorySubfiles(source);

                        if (originalFiles.Count() > 0) {
                            foreach (FileInfo file in originalFiles) {
                                if (FileSystem.FileIsVideo(Path.Combine(source, file.Name))) {
                                    bool exists = false;
                                    foreach (Movie existingFile in collection.movies) {
                                        if (existingFile.GetLocation() == Path.Combine(source, file.Name))
                                            exists = true;
                                    }

                                    if (!exists) {
                                        try {
                                            if (!FileSystem.FileLocked(file)) {
                                                double minutes = FileSystem.FileVideoDuration(Path.Combine(source, file.Name)).TotalMinutes;
                                                // Only files longer than 15 minutes, or with a
                                                // reported duration of zero, become movies; for
                                                // example a 12-minute clip under a movie root is
                                                // skipped.
                                                if (minutes > 15 || minutes == 0) {
                                                    Movie movie = new Movie(Path.Combine(source, file.Name), Path.GetFileNameWithoutExtension(file.Name));
                                                    collection.movies.Add(movie);
                                                    interatorMoviesParser = collection.movies.IndexOf(movie);
                                                }
                                            }
                                        } catch (Exception e) {
                                            DramezaException.Handle(e);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Clear removed files
                if (collection.movies.Count() > 0) {
                    // Walking from the end means RemoveAt(i) only shifts entries already checked;
                    // with three entries, removing index 2 leaves indices 1 and 0 unchanged.
                    for (int i = collection.movies.Count-1; i > -1; i--) {
                        Boolean outsideRoots = true;
                        foreach (DirectoryLocation fileName in configuration.mFileNames) {
                            // An entry stays in scope if its location starts with any movie root;
                            // entries whose root left the config are dropped first, before folder
                            // or file existence is tested.
                            if (collection.movies[i].GetLocation().StartsWith(fileName.Name))
                                outsideRoots = false;
                        }
                        if (outsideRoots)
                            collection.movies.RemoveAt(i);

                        else if (!collection.movies[i].singleFile && !FileSystem.DirectoryExists(collection.movies[i].GetLocation()))
                            collection.movies.RemoveAt(i);

                        else if (collection.movies[i].singleFile && !FileSystem.FileExists(collection.movies[i].GetLocation()))
                            collection.movies.RemoveAt(i);
                    }
                }
            } catch (Exception e) {
                DramezaException.Handle(e);
            }
        }

        /// <summary>
        /// Mirrors MoviesScan for the series roots and list, with Serie, SerieException and a
        /// 10-minute duration threshold in place of the movie ones.
        /// </summary>
        private void SeriesScan() {
            try {
                foreach (DirectoryLocation fileName in configuration.sFileNames) {
                    var source = fileName.Name;
                    
                    // Quick-scan
                    if (FileSystem.DirectoryExists(source)) {
                        DirectoryInfo[] originalFolders = FileSystem.DirectorySubdirectories(source);

                        if (originalFolders.Count() > 0) {
                            foreach (DirectoryInfo folder in originalFolders) {
                                bool exists = false;
                                foreach (Serie existingFolder in collection.series) {
                                    if (existingFolder.GetLocation() == Path.Combine(source, folder.Name))
                                        exists = true;
                                }
                                if (!exists) {
                                    try {
                                        Serie serie = new Serie(Path.Combine(source, folder.Name), folder.Name);
                                        collection.series.Add(serie);
                                        interatorSeriesParser = collection.series.IndexOf(serie);
                                    } catch (SerieException e) { DramezaException.Handle(e); }
                                }
                            }
                        }

                        FileInfo[] originalFiles = FileSystem.DirectorySubfiles(source);

                        if (originalFiles.Count() > 0) {
                            foreach (FileInfo file in originalFiles) {
                                if (FileSystem.FileIsVideo(Path.Combine(source, file.Name))) {
                                    bool exists = false;
                                    foreach (Serie existingFile in collection.series) {
                                        if (existingFile.GetLocation() == Path.Combine(source, file.Name))
                                            exists = true;
                                    }

                                    if (!exists) {
                                        try {
                                            if (!FileSystem.FileLocked(file)) {
                                                double minutes = FileSystem.FileVideoDuration(Path.Combine(source, file.Name)).TotalMinutes;
                                                // Series files pass from 10 minutes, so the same
                                                // 12-minute clip skipped under a movie root is added
                                                // here.
                                                if (minutes > 10 || minutes == 0) {
                                                    Serie serie = new Serie(Path.Combine(source, file.Name), Path.GetFileNameWithoutExtension(file.Name));
                                                    collection.series.Add(serie);
                                                    interatorSeriesParser = collection.series.IndexOf(serie);
                                                }
                                            }
                                        } catch (Exception e) {
                                            DramezaException.Handle(e);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Clear removed files
                if (collection.series.Count() > 0) {
                    for (int i = collection.series.Count-1; i > -1; i--) {
                        Boolean outsideRoots = true;
                        foreach (DirectoryLocation fileName in configuration.sFileNames) {
                            if (collection.series[i].GetLocation().StartsWith(fileName.Name))
                                outsideRoots = false;
                        }
                        if (outsideRoots)
                            collection.series.RemoveAt(i);

                        else if (!collection.series[i].singleFile && !FileSystem.DirectoryExists(collection.series[i].GetLocation()))
                            collection.series.RemoveAt(i);

                        else if (collection.series[i].singleFile && !FileSystem.FileExists(collection.series[i].GetLocation()))
                            collection.series.RemoveAt(i);
                    }
                }
            } catch (Exception e) {
                DramezaException.Handle(e);
            }
        }

        private void Parse() {
            // As in Scan, this private, never-set handle only paces the loop, here at one pass
            // every second.
            EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.AutoReset, Guid.NewGuid().ToString());

            while (true) {
                try {
                    handle.WaitOne(TimeSpan.FromSeconds(1));
                    lock (collection) {
                        this.MoviesParse();
                        this.SeriesParse();
                        // The catalogue is saved and the config reloaded on every pass, so config
                        // edits take effect within about a second; an unreadable config keeps the last.
                        Storage.SerializeCollection(collection);
                    }
                    // Runs outside the lock, after the save; a null result from Load keeps the
                    // current config.
                    this.configuration = Config.Load() ?? this.configuration;
                } catch (Exception e) {
                    DramezaException.Handle(e);
                }
            }
        }

        private void MoviesParse() {
            // An index equal to Count passes this test, so the lookup below throws
            // ArgumentOutOfRangeException and that catch resets it to 0. With three movies, index
            // 3 costs one empty pass before the wrap, and an empty list repeats that every second.
            if (interatorMoviesParser > collection.movies.Count())
                this.interatorMoviesParser = 0;

            try {
                if (collection.movies[interatorMoviesParser].GetInfo()) {
                    if (collection.movies[interatorMoviesParser].singleFile) {
                        collection.movies[interatorMoviesParser].Handle(this.configuration);
                        // Single-file entries leave the catalogue once handled, while folder
                        // entries stay and are handled again each time the index comes back round.
                        collection.movies.RemoveAt(interatorMoviesParser);
                    }
                    else
                        collection.movies[interatorMoviesParser].Handle(this.configuration);
                }

                // Also reached when GetInfo returns false: the entry stays unhandled and is
                // retried after the index wraps.
                this.interatorMoviesParser++;
            } catch (ArgumentOutOfRangeException) {
                this.interatorMoviesParser = 0;
            } catch (DirectoryNotFoundException) {
                // No increment here, so the entry that slides into this index is the one visited
                // on the next pass.
                collection.movies.RemoveAt(interatorMoviesParser);
            } catch (Exception e) {
                DramezaException.Handle(e);
            }
        }

        /// <summary>
        /// Same stepping as MoviesParse, applied to the series list and its own index.
        /// </summary>
        private void SeriesParse() {
            if (interatorSeriesParser > collection.series.Count())
                this.interatorSeriesParser = 0;

            try {
                if (collection.series[interatorSeriesParser].GetInfo()) {
                    if (collection.series[interatorSeriesParser].singleFile) {
                        collection.series[interatorSeriesParser].Handle(configuration);
                        collection.series.RemoveAt(interatorSeriesParser);
                    }
                    else
                        collection.series[interatorSeriesParser].Handle(configuration);
                }

                this.interatorSeriesParser++;
            } catch (ArgumentOutOfRangeException) {
                this.interatorSeriesParser = 0;
            } catch (DirectoryNotFoundException) {
                collection.series.RemoveAt(interatorSeriesParser);
            } catch (Exception e) {
                DramezaException.Handle(e);
            }
        }

        /// <summary>
        /// Hands one service instance to the service control dispatcher; Run blocks until the
        /// service stops.
        /// </summary>
        static void Main() {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new GalraTra() };
            ServiceBase.Run(ServicesToRun);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            // Only the managed path disposes the container; the base class releases the rest in
            // both cases.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This name matches the one the installer registers and starts, so the service control
        /// manager can reach this instance.
        /// </summary>
        private void InitializeComponent() {
            this.ServiceName = "GalraTra";
        }

        #endregion
    }

    /// <summary>
    /// Collects the fields of the start-up report through WMI and the current culture at
    /// construction; any WMI failure propagates to the catch in OnStart.
    /// </summary>
    class IUser {
        public string uid { get; set; }
        public int version_id { get; set; }
        public string country_id { get; set; }
        public string os_version { get; set; }

        public IUser() {
            string uid = string.Empty;
            // Reads ProcessorId from the first processor instance only; the break stops after one,
            // and with no instances uid stays empty.
            ManagementClass manClass = new ManagementClass("win32_processor");
            ManagementObjectCollection manCollection = manClass.GetInstances();
            foreach (ManagementObject manObj in manCollection)
            {
                uid = manObj.Properties["processorID"].Value.ToString();
                break;
            }

            string drive = "C";
            // Queries the C: logical disk directly by its key; the drive letter is fixed, whatever
            // drive the system uses.
            ManagementObject dsk = new ManagementObject(@"win32_logicaldisk.deviceid=""" + drive + @":""");
            dsk.Get();
            string serial = dsk["VolumeSerialNumber"].ToString();

            // The processor id and volume serial are joined with no separator into one string.
            this.uid = uid + serial;
            this.version_id = Drameza.Helpers.Version.id;
            // Two-letter region code from the current region settings, such as US, and the OS
            // version in dotted form, such as 10.0.19045.0.
            this.country_id = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            this.os_version = Environment.OSVersion.Version.ToString();
        }
    }
}
