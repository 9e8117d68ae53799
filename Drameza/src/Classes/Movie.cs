/*
 * Models one movie found on disk as a file or folder, fills its metadata from an online movie
 * database, and then reorganises it on disk. The constructor checks the path and records whether
 * it is a single file or a folder. GetInfo searches the database and passes the full record to
 * parseInfo, which overwrites the title and other fields. Handle takes a Config, moves a single
 * file into its own folder, or renames a folder's contents, downloads artwork and writes metadata
 * files. NiceTitle builds every target name from the fetched title and release year and reads the
 * Config that Handle stores, so Handle must run before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Drameza.Api;
using Drameza.Api.Apis;
using System.Text.RegularExpressions;
using Drameza.Helpers;
using System.Globalization;
using Drameza.Meta;

namespace Drameza.Classes
{
    /// <summary>
    /// Holds both the fetched metadata and the current disk location; the location and singleFile
    /// fields change as Handle moves things, so later calls see the new layout.
    /// </summary>
    [Serializable]
    public class Movie
    {
        public int       id          = 0;                       // API id
        public string    imdb_id;                               // IMDB tt id
        public string    location    = String.Empty;            // Path to folder or file
        public string    title       = String.Empty;            // Movie title from file or folder
        public string    poster      = String.Empty;            // Remote file
        public string    fanart      = String.Empty;            // Remote file
        public string    original_title = String.Empty;
        public string    set         = String.Empty;
        public string    overview    = String.Empty;
        public string    tagline     = String.Empty;
        /// <summary>
        /// True when location is a file and false when it is a folder; Handle picks its branch from
        /// this and clears it after moving a file into a new folder.
        /// </summary>
        public bool      singleFile  = false;
        public DateTime  release     = new DateTime();
        /// <summary>
        /// Time of the last database lookup; GetInfo skips a new lookup until one day has passed
        /// since this value.
        /// </summary>
        public DateTime  lastCheck   = new DateTime();
        public List<string> genres   = new List<string>();
        public List<string> studios  = new List<string>();
        public List<string> countries = new List<string>();
        public double    rating     = 0;                         // Vote average, IMDB rating
        public int       ratings    = 0;                         // Vote amount, users voting
        public int       runtime = 0;

        /// <summary>
        /// Assigned only by Handle and then read by NiceTitle, so NiceTitle must not run on an
        /// instance that Handle has not yet used.
        /// </summary>
        Config configuration;   // Used for handling, holds config

        public Movie() { }

        /// <summary>
        /// Create a movie.
        /// </summary>
        /// <param name="location">Folder or file path to look</param>
        /// <param name="title">Movie title</param>
        public Movie(string location, string title)
        {
            // Check location
            if (location == null || location == String.Empty)
                throw new MovieException("Movie location can´t be empty");

            // Determine single file or folder with multiple files
            FileAttributes attr = FileSystem.DirectoryExists(location) ? FileAttributes.Directory : FileAttributes.Normal;
            // A path that is an existing directory counts as a folder; anything else is treated as
            // a single file and must pass the file-existence check below.
            if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
            {
                this.singleFile = false;
            }
            else
            {
                this.singleFile = true;
            }

            // Check title
            if (title == null || title == String.Empty)
                throw new MovieException("Movie title can´t be empty");

            // Check if folder or file exists
            if (!singleFile && FileSystem.DirectoryExists(location) == false)
                throw new MovieException("Movie directory does not exist. (" + location + ")");
            else if (singleFile && FileSystem.FileExists(location) == false)
                throw new MovieException("Movie file does not exist. (" + location + ")");

            // Both values are stored only after every check has passed, so a thrown MovieException
            // leaves no half-built movie behind.
            this.location = location;
            this.title = title;
        }

        public string GetLocation()
        {
            return this.location;
        }

        public string GetTitle()
        {
            return this.title;
        }

        /// <summary>
        /// Tries to fetch movie info from API.
        /// </summary>
        /// <returns>Success</returns>
        public bool GetInfo()
        {
            // Allready have info
            if (this.id > 0)
                return true;

            // Should we check?
            if (this.lastCheck.AddDays(1) > DateTime.Now)
                return false;

            // Try to get info from API
            Api.Apis.Themoviedb api = new Api.Apis.Themoviedb();
            // Finds an explicit database id written in the title, case-insensitively; for example
            // "Heat [ID949]" gives id 949. This id is used only for folders; single files always
            // go through the title search.
            MatchCollection matches = Regex.Matches(this.title.ToLower(), @"[\[]id(?<id>\d{1,20})[\]]", RegexOptions.None);

            // Using folder based collections
            if (!singleFile && matches.Count >= 1)
            {
                // With ID
                ISearchResultInfo info = api.SearchById(Convert.ToInt32(matches[0].Groups["id"].Captures[0].Value));
                parseInfo(info);
            }
            else
            {
                // When searching by title, only the first hit is used, and its full record is
                // fetched by id because search results hold just a summary.
                ISearchResult search = api.SearchByTitle(this.title);
                if (search != null && search.results.Count() > 0)
                {
                    // Get first result
                    ISearchResultMovie firstResult = search.results.First();
                    ISearchResultInfo info = api.SearchById(firstResult.id);
                    parseInfo(info);
                }
            }

            // Just updating timer
            this.lastCheck = DateTime.Now;

            // Big success or big failure!
            if (this.id > 0)
                return true;
            // A failed lookup still updates lastCheck above, so the next attempt waits a day; any
            // success has set id, which makes later calls return true at once.
            return false;
        }

        /// <summary>
        /// Copies a full database record into the fields and does nothing for null. It replaces the
        /// title, so later NiceTitle calls use the database title instead of the file or folder
        /// name.
        /// </summary>
        private void parseInfo(ISearchResultInfo iInfo) {
            if (iInfo != null)
            {
                #region Jump start
                this.id = iInfo.id;
                this.imdb_id = iInfo.imdb_id;
                this.title = iInfo.title;
                this.original_title = iInfo.original_title;
                this.overview = iInfo.overview;
                this.tagline = iInfo.tagline;
                // release_date is read as "yyyy-MM-dd". Any other value, such as an empty date,
                // leaves release at its default.
                DateTime.TryParseExact(iInfo.release_date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out this.release);

                // POSTER
                if (!String.IsNullOrEmpty(iInfo.poster_path))
                    this.poster = "http://d3gtl9l2a4fn1j.cloudfront.net/t/p/original" + iInfo.poster_path;

                // BACKDROP
                if (!String.IsNullOrEmpty(iInfo.backdrop_path))
                    this.fanart = "http://d3gtl9l2a4fn1j.cloudfront.net/t/p/original" + iInfo.backdrop_path;

                // RATING
                this.rating = float.Parse(iInfo.vote_average, CultureInfo.InvariantCulture.NumberFormat);
                // vote_average is parsed with the invariant culture, so a decimal point is read
                // the same on every system locale.
                this.ratings = iInfo.vote_count;

                this.runtime = iInfo.runtime;

                // set is only written when the record has a collection, so a value set earlier
                // stays when a later record has none.
                if (iInfo.belongs_to_collection != null)
                {
                    this.set = iInfo.belongs_to_collection.name;
                }

                // Each list is cleared before it is refilled, so a repeat parse replaces the
                // entries instead of adding duplicates.
                this.genres.Clear();
                for (int i = 0; i < iInfo.genres.Count(); i++)
                {
                    this.genres.Add(iInfo.genres[i].name);
                }

                this.studios.Clear();
                for (int i = 0; i < iInfo.production_companies.Count(); i++)
                {
                    this.studios.Add(iInfo.production_companies[i].name);
                }

                this.countries.Clear();
                for (int i = 0; i < iInfo.production_countries.Count(); i++)
                {
                    this.countries.Add(iInfo.production_countries[i].name);
                }

                #endregion
            }
        }

        /// <summary>
        /// Handles files, renaming and moving files and folders.
        /// </summary>
        public void Handle(Config configuration)
        {
            // Stored on the instance because NiceTitle reads it when building every target name
            // below.
            this.configuration = configuration;

            Log log = new Log("handle.txt");

            #region    GIven is a file

            // A file in given path
            if (singleFile)
            {
                // Move the movie to a single folder.
                if (this.configuration.mMoveSeparateFiles)
                {
                    // Example: file C:\m\foo.avi, title "The Foo", release 2001, sort option on:
                    // NiceTitle gives "Foo, The (2001)", so the file moves to C:\m\Foo, The
                    // (2001)\Foo, The (2001).avi.
                    string movieFile    = NiceTitle();
                    string path         = Path.GetDirectoryName(this.location);           // It's a file, get directory
                    string pathSep      = Path.Combine(path, movieFile);
                    string movieExt     = Path.GetExtension(this.location);
                    // A new folder is created only when neither the plain folder nor the one
                    // marked empty exists. After a move, location points to the folder and
                    // singleFile is false, so a later Handle call takes the folder branch.
                    if (FileSystem.DirectoryExists(pathSep) == false && FileSystem.DirectoryExists(pathSep + " " + Movie.marks["empty"]) == false)
                    {
                        if (FileSystem.DirectoryCreate(pathSep))
                        {
                            string file = Path.Combine(pathSep, movieFile) + movieExt; // Actual file
                            if (FileSystem.FileMove(this.location, file))
                            {
                                this.location = pathSep;
                                this.singleFile = false;
                                return;
                            }
                        }
                    }
                    else if (FileSystem.DirectoryHasVideoFiles(pathSep) == false)
                    {
                        // This branch runs when the target folder has no videos or does not exist,
                        // since DirectoryHasVideoFiles returns false for a missing folder. The
                        // folder marked empty is then preferred, so the file goes to where an
                        // earlier run left a placeholder.
                        if (FileSystem.DirectoryExists(pathSep + " " + Movie.marks["empty"]))
                        {
                            pathSep = pathSep + " " + Movie.marks["empty"];
                        }

                        string file = Path.Combine(pathSep, movieFile) + movieExt; // Actual file
                        if (FileSystem.FileMove(this.location, file))
                        {
                            this.location = pathSep;
                            this.singleFile = false;
                            return;
                        }
                    }
                    else {
                        // Interupted folder. 

                        movieFile = movieFile + " " + Movie.marks["conflict"];
                        // The target folder already holds a video, so the file is renamed beside
                        // itself with the conflict mark and stays a single file.
                        string moveToFile = Path.Combine(path, movieFile) + movieExt;
                        if (FileSystem.FileMove(this.location, moveToFile))
                        {
                            this.location = moveToFile;
                        }

                    }
                }
                // A single file never reaches the folder steps below, even when moving is switched
                // off.
                return;
            }

            #endregion

            #region    Given is a directory

            // All files in every subfolder are scanned, so videos and subtitles in nested folders
            // count too.
            string[] files = Directory.GetFiles(this.location, "*", SearchOption.AllDirectories);

            List<string> movies = new List<string>();      // All the relevant video files in given directory
            List<string> subtitles = new List<string>();    // All the relevant subtitle files in given directory

            // Add relevant video and subtitles to lists
            foreach (string file in files)
            {
                if (FileSystem.FileIsVideo(file))
                {
                    TimeSpan duration = FileSystem.FileVideoDuration(file);
                    double minutes = duration.TotalMinutes;
                    // Add if greater than 15 minutes. Or not determined
                    if (minutes > 15 || minutes == 0)
                    {
                        // A duration of zero means FileVideoDuration could not read it, so such
                        // files are kept; this also drops short clips such as samples of 15
                        // minutes or less.
                        movies.Add(file);
                    }
                }
                else if (FileSystem.FileIsSubtitle(file))
                {
                    // Add all
                    subtitles.Add(file);
                }
            }

            #region Rename

            // Keeps the pre-rename path so that the collected file paths can be rebased onto the
            // new folder below.
            string gathered = this.location;
            // Rename folder
            if (this.configuration.mRenameFolders)
            {
                string oldFolder = new DirectoryInfo(this.location).Name;
                string path = Directory.GetParent(this.location).ToString();
                string folderName = NiceTitle();
                // With no qualifying video, the folder gets the empty mark, which the single-file
                // branch later uses to place a matching file here.
                if (this.configuration.mRenameMarksFolders && movies.Count() == 0)
                {
                    folderName = folderName + " " + Movie.marks["empty"];
                }

                if (oldFolder.ToLower() != folderName.ToLower())
                {
                    // When the name is taken, the folder is renamed with the conflict mark only if
                    // marks are enabled; otherwise it stays as it is.
                    if (FileSystem.DirectoryExists(Path.Combine(path, folderName)))
                    {
                        if (this.configuration.mRenameMarksFolders)
                        {
                            folderName = folderName + " " + Movie.marks["conflict"];
                            if (FileSystem.DirectoryRename(this.location, Path.Combine(path, folderName)))
                            {
                                this.location = Path.Combine(path, folderName);
                            }
                        }
                    }
                    else
                    {
                        log.Write("Renaming " + this.location + ", " + Path.Combine(path, folderName));
                        if (FileSystem.DirectoryRename(this.location, Path.Combine(path, folderName)))
                        {
                            this.location = Path.Combine(path, folderName);
                        }
                    }
                }

            }
            // The lists follow the folder's rename
            movies = movies.Select(f => this.location + f.Substring(gathered.Length)).ToList();
            // Example: gathered C:\m\foo, new location C:\m\Foo (2001), so C:\m\foo\a.avi becomes
            // C:\m\Foo (2001)\a.avi. When nothing was renamed, the prefix is unchanged and so are
            // the paths.
            subtitles = subtitles.Select(f => this.location + f.Substring(gathered.Length)).ToList();

            // Fetch folder picture
            if (this.configuration.mArtworkFolder)
            {
                // Each image is downloaded only when its remote path is known and the local file
                // is missing, so existing artwork is never replaced.
                if (this.poster != String.Empty && FileSystem.FileExists(Path.Combine(this.location, "folder.jpg")) == false)
                {
                    FileSystem.FileDownloadImage(this.poster, Path.Combine(this.location, "folder.jpg"));
                }
                if (this.fanart != String.Empty && FileSystem.FileExists(Path.Combine(this.location, "fanart.jpg")) == false)
                {
                    FileSystem.FileDownloadImage(this.fanart, Path.Combine(this.location, "fanart.jpg"));
                }
            }

            // Rename videos
            if (this.configuration.mRenameFiles)
            {
                // A lone video is renamed to NiceTitle plus its extension in the folder root, even
                // if it sat in a subfolder; FileRename itself refuses when the names match
                // ignoring case.
                if (movies.Count() == 1)
                {
                    string movieFile = Path.GetFileName(movies[0]);
                    if (movieFile.ToLower() != NiceTitle().ToLower())
                    {
                        if (FileSystem.FileRename(movies[0], Path.Combine(this.location, NiceTitle()) + Path.GetExtension(movies[0])))
                        {
                        }
                    }
                }
                else if (movies.Count() > 1)
                {
                    // CD1, CD2 - special handling
                    foreach (string file in movies)
                    {
                        // Handle - [cd1], [cd2]
                        try
                        {
                            // RightToLeft takes the last "cd" match in the lowercased full path,
                            // so the part tag nearest the end of the file name wins.
                            MatchCollection matches = Regex.Matches(file.ToLower(), @"(cd[0-9 ]*)", RegexOptions.RightToLeft);
                            if (matches.Count > 0)
                            {
                                string fileStr = Path.GetFileName(file);
                                // Normalises the part tag: "cd01" becomes " CD1" and "cd 2"
                                // becomes " CD2", giving names like "Foo (2001) CD1.avi".
                                string partNo = " " + matches[0].Value.ToUpper().Replace(" ", "").Replace("D0", "D");
                                if (fileStr.ToLower() != NiceTitle().ToLower() + partNo)
                                {
                                    // A part is only renamed when its target name is free, so two
                                    // files with the same tag do not overwrite each other.
                                    if (FileSystem.FileExists(Path.Combine(this.location, NiceTitle() + partNo) + Path.GetExtension(file)) == false)
                                    {
                                        FileSystem.FileRename(file, Path.Combine(this.location, NiceTitle() + partNo) + Path.GetExtension(file));
                                    }
                                }
                            }
                        }
                        catch (Exception exc) { DramezaException.Handle(exc); }
                    }
                }
                // Subtitles follow the same rules as the videos, so a lone subtitle gets the same
                // base name as a lone video, and parts get matching CD tags.
                if (subtitles.Count() == 1)
                {
                    string oldName = Path.GetFileName(subtitles[0]);
                    if (oldName.ToLower() != NiceTitle().ToLower())
                    {
                        if (FileSystem.FileRename(subtitles[0], Path.Combine(this.location, NiceTitle()) + Path.GetExtension(subtitles[0])))
                        {
                        }
                    }
                }
                else if (subtitles.Count() > 1)
                {
                    // CD1, CD2 - special handling
                    foreach (string file in subtitles)
                    {
                        // Handle - [cd1], [cd2]
                        try
                        {
                            MatchCollection matches = Regex.Matches(file.ToLower(), @"(cd[0-9 ]*)", RegexOptions.RightToLeft);
                            if (matches.Count > 0)
                            {
                                string fileStr = Path.GetFileName(file);
                                string partNo = " " + matches[0].Value.ToUpper().Replace(" ", "").Replace("D0", "D");
                                if (fileStr.ToLower() != NiceTitle().ToLower() + partNo)
                                {
                                    if (FileSystem.FileExists(Path.Combine(this.location, NiceTitle() + partNo) + Path.GetExtension(file)) == false)
                                    {
                                        FileSystem.FileRename(file, Path.Combine(this.location, NiceTitle() + partNo) + Path.GetExtension(file));
                                    }
                                }
                            }
                        }
                        catch (Exception exc) { DramezaException.Handle(exc); }
                    }
                }
            }

            #endregion

            #region Refresh
            // The folder is scanned again because the renames changed the file names; the metadata
            // names below must match the files as they are now.
            files = Directory.GetFiles(this.location, "*", SearchOption.AllDirectories);
            movies = new List<string>();
            foreach (string file in files)
            {
                if (FileSystem.FileIsVideo(file))
                {
                    double minutes = FileSystem.FileVideoDuration(file).TotalMinutes;
                    //  Add if greater than 15 minutes. Or not determined
                    if (minutes > 15 || minutes == 0)
                    {
                        movies.Add(file);
                    }
                }
            }
            
            #endregion

            #region Metadata
            
            if (this.configuration.metaXbmcMovies)
            {
                if (movies.Count() > 0)
                {
                    // Create Xbmc movie
                    XbmcMovie meta = new XbmcMovie(this, this.configuration);
                    // The metadata file is named after the first qualifying video, in the order
                    // the scan returns them, and is placed in the folder root.
                    XbmcMovie.Save(Path.Combine(this.location, Path.GetFileNameWithoutExtension(movies[0])) + ".nfo", meta);
                }
            }

            if (this.configuration.metaWmcMovies)
            {
                if (movies.Count() > 0)
                {
                    // Create Wmc movie
                    WmcMovie meta = new WmcMovie(this, this.configuration);
                    // Same naming as the file above, with the other metadata format's suffix.
                    WmcMovie.Save(Path.Combine(this.location, Path.GetFileNameWithoutExtension(movies[0])) + ".dvdid.xml", meta);
                }
            }
            #endregion

            #endregion
        }

        /// <summary>
        /// Builds the disk name from the title: invalid file-name characters are removed, a leading
        /// "The " moves to the end when the sort option is on, trailing dots are trimmed and the
        /// release year is added. Example: "The Matrix" from 1999 gives "Matrix, The (1999)". If
        /// release was never parsed, the year shows as 1.
        /// </summary>
        public string NiceTitle()
        {
            string niceName = this.title;
            
            // Remove invalid file name chars
            niceName = string.Join("", niceName.Split(System.IO.Path.GetInvalidFileNameChars()));

            // The test is case-insensitive, but only the first four characters are cut, so "THE
            // Foo" also becomes "Foo, The".
            if (configuration.mRenameSortFolders && niceName.ToLower().IndexOf("the ") == 0)
            {
                niceName = niceName.Substring(4);
                niceName = niceName + ", The";
            }
            niceName = niceName.TrimEnd(new char[] {'.'});
            return niceName + " (" + this.release.Year + ")";
        }

        /// <summary>
        /// Suffixes added after a space to folder and file names: "empty" marks a folder with no
        /// video, and "conflict" marks a name that clashed with an existing one.
        /// </summary>
        public static Dictionary<string, string> marks = new Dictionary<string, string>()
        {
            {"empty", "[EMPTY]"},
            {"conflict", "[DUPLICATE]"}
        };
    }


    /// <summary>
    /// Thrown by the Movie constructor when the location or title is empty, or when the path does
    /// not exist.
    /// </summary>
    [Serializable]
    public class MovieException : Exception
    {
        public MovieException() { }
        public MovieException(string message) : base(message) { }
    }
}
