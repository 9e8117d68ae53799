/*
 * Models one TV series on disk, either a folder or a single video file, together with the metadata
 * fetched for it. GetInfo looks the series up by an id tag in its title or by the title itself,
 * retrying an unidentified series at most once a day, and parseInfo copies the result into the
 * public fields, seasons and episodes included. Handle then takes a Config and, flag by flag,
 * moves a lone file into its own folder, renames the series folder, downloads artwork, moves video
 * and subtitle files to match episodes, and writes XBMC .nfo files. NiceTitle builds the folder
 * name and reads the configuration that Handle stores, so Handle has to run before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Drameza;
using Drameza.Helpers;
using System.Text.RegularExpressions;

namespace Drameza.Classes
{
    [Serializable()]
    public class Serie
    {
        /// <summary>
        /// Suffixes keyed by purpose; Handle appends the "conflict" value to the new folder name
        /// when a folder with the wanted name already exists.
        /// </summary>
        public static Dictionary<string, string> marks = new Dictionary<string, string>() {
            {"empty", "[EMPTY]"},
            {"conflict", "[DUPLICATE]"}
		};

        #region Vars

        /// <summary>
        /// Id of the matched series; GetInfo treats any value above 0 as already identified and
        /// makes no further lookup.
        /// </summary>
        public int id;
        public string location = string.Empty;
        /// <summary>
        /// True when location is one video file rather than a folder; Handle's single-file branch
        /// moves such a file into a new folder and then clears this flag.
        /// </summary>
        public bool singleFile;
        public string title = string.Empty;
        public string overview = string.Empty;
        public string poster = string.Empty;
        public string fanart = string.Empty;
        public DateTime first_aired;
        public List<string> genres = new List<string>();
        public string studio = string.Empty;
        public double rating;
        public int ratings;
        public int runtime;
        public string status = string.Empty;
        /// <summary>
        /// Time of the last lookup; while it is less than a day old, GetInfo skips the request for
        /// a series that is still unidentified. The default DateTime.MinValue lets the first call
        /// through.
        /// </summary>
        public DateTime lastCheck;

        /// <summary>
        /// Seasons and their episodes from the search result; stays null until parseInfo gets a
        /// non-null result. Handle's artwork and file steps iterate it, so they need a successful
        /// GetInfo first.
        /// </summary>
        public List<Season> seasons;

		#endregion

        #region Constructors

        /// <summary>
        /// Set by Handle and read by NiceTitle; also passed to XbmcSerie. Null until Handle runs.
        /// </summary>
        private Config configuration;

        /// <summary>
        /// Skips every check of the other constructor: location and title stay empty, singleFile
        /// false and seasons null.
        /// </summary>
        public Serie()
        {

        }

        /// <summary>
        /// Validates the arguments and decides whether the series is a folder or a file; throws
        /// SerieException when location or title is null or empty, or when the path exists as
        /// neither a folder nor a file.
        /// </summary>
        public Serie(string location, string title)
        {

            if (location == null || location == string.Empty)
            {
                throw new SerieException("Serie location can´t be empty");
            }

            // A path that is an existing directory makes a folder series; any other path counts as
            // a single file and must then exist as a file.
            FileAttributes attr = Drameza.Helpers.FileSystem.DirectoryExists(location) ? FileAttributes.Directory : FileAttributes.Normal;
            if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                this.singleFile = false;
            else
                this.singleFile = true;

            if (title == null || title == string.Empty)
            {
                throw new SerieException("Serie title can´t be empty");
            }

            if (!singleFile && !Drameza.Helpers.FileSystem.DirectoryExists(location))
            {
                throw new SerieException("Serie directory does not exist. (" + location + ")");
            }
            if (singleFile && !Drameza.Helpers.FileSystem.FileExists(location))
            {
                throw new SerieException("Serie file does not exist. (" + location + ")");
            }

            this.location = location;
            this.title = title;
        }

		#endregion

		#region Get values

        public string GetLocation()
        {
            return this.location;
        }

        public string GetTitle()
        {
            return this.title;
        }

		#endregion

        #region API

        /// <returns>true if there has been new information</returns>
        public bool GetInfo()
        {

            // An identified series returns true at once without a new request, so parseInfo runs
            // at most once after a successful match.
            if (this.id > 0)
            {
                return true;
            }

            // Example: with lastCheck at 10:00 yesterday, plus one day gives 10:00 today, so a
            // call at 09:00 today returns false and one at 11:00 goes on to the lookup.
            if(this.lastCheck.AddDays(1) > DateTime.Now)
            {
                return false;
            }

            Drameza.Api.Apis.Thetvdb api = new Api.Apis.Thetvdb();
            // Looks for an id tag in the lowercased title, e.g. "Show [id123]" gives the group
            // "123"; with several tags only the first is used. Up to 20 digits match, and a value
            // beyond int range makes Convert.ToInt32 throw OverflowException.
            MatchCollection matchesId = Regex.Matches(this.title.ToLower(), @"[\[]id(?<id>\d{1,20})[\]]", RegexOptions.None);

            // The id tag is used only for folder series; single files, and folders without a tag,
            // are searched by the full title, tag and all.
            if (!this.singleFile && matchesId.Count >= 1)
            {
                Api.Apis.ISearchResultSerie searchResult = api.SearchById(Convert.ToInt32(matchesId[0].Groups["id"].Captures[0].Value));
                parseInfo(searchResult);
            }
            else
            {
                Api.Apis.ISearchResultSerie searchResult = api.SearchByTitle(this.title);
                parseInfo(searchResult);
            }

            // Stamped after every lookup, whether or not it found anything, which starts the
            // one-day wait checked above.
            this.lastCheck = DateTime.Now;

            if (this.id > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies a search result into the fields; a null result changes nothing, so id stays 0 and
        /// GetInfo reports false. title is replaced by the result's title, which later drives
        /// NiceTitle.
        /// </summary>
        private void parseInfo(Api.Apis.ISearchResultSerie searchResult)
        {
            if (searchResult != null)
            {
                this.id = searchResult.id;
                this.title = searchResult.title;
                this.overview = searchResult.overview;
                // Poster and fanart keep their previous value when the result has none; Handle
                // downloads them only when they are non-empty.
                if (searchResult.poster_path != null)
                {
                    this.poster = searchResult.poster_path;
                }
                if (searchResult.fanart_path != null)
                {
                    this.fanart = searchResult.fanart_path;
                }
                // The date is read as yyyy-MM-dd, e.g. "2008-01-20". Any other value, such as an
                // empty date, leaves first_aired at its default.
                DateTime.TryParseExact(searchResult.first_aired, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out this.first_aired);
                this.studio = searchResult.studio;
                this.rating = searchResult.rating;
                this.ratings = searchResult.ratings;
                this.runtime = searchResult.runtime;
                this.status = searchResult.status;

                // genre is a pipe-separated list: "|Drama|Comedy|" splits into "", "Drama",
                // "Comedy", "", and only the two names are added, appended to whatever genres
                // already holds.
                if (searchResult.genre != String.Empty)
                {
                    string[] genres = searchResult.genre.Split('|');
                    foreach (string genre in genres)
                    {
                        if (genre != string.Empty)
                        {
                            this.genres.Add(genre);
                        }
                    }
                }

                this.seasons = searchResult.seasons;
            }
        }

        #endregion

        /// <summary>
        /// Works on the disk in a fixed order: folder rename, path rebasing, artwork, video moves,
        /// subtitle moves, metadata. Expects seasons to be set, as it is after a successful
        /// GetInfo.
        /// </summary>
        public void Handle(Config configuration)
        {

            // Stored first because NiceTitle, called below, reads sRenameSortFolders from it.
            this.configuration = configuration;
            Log log = new Log("handle.txt");

            // A single file is only moved into its own folder; the method returns after that, so
            // renaming, artwork and metadata wait for a later call, which then sees a folder
            // series.
            if (singleFile)
            {
                log.Write("Single file: " + this.location);
                if (!this.configuration.sMoveSeparateFiles)
                    return;

                // try create folder
                string newDirectoryNiceTitle = this.NiceTitle();
                log.Write("newDirectoryNiceTitle: " + newDirectoryNiceTitle);
                string oldDirectoryPath = Path.GetDirectoryName(this.location);
                log.Write("oldDirectoryPath: " + oldDirectoryPath);
                string newDirectoryPath = Path.Combine(oldDirectoryPath, newDirectoryNiceTitle);
                log.Write("newDirectoryPath: " + newDirectoryPath);
                string extension = Path.GetExtension(this.location);
                log.Write("extension: " + extension);

                // Example: title "The Wire", sort renaming on and location "C:\TV\The Wire.mkv"
                // give the folder "C:\TV\Wire, The" and the new path "C:\TV\Wire, The\The
                // Wire.mkv"; the file keeps its own name.
                if (Drameza.Helpers.FileSystem.DirectoryCreate(newDirectoryPath))
                {
                    string newPath = Path.Combine(newDirectoryPath, Path.GetFileNameWithoutExtension(this.location)) + extension;
                    log.Write("newPath: " + newPath);

                    // try move file
                    if (Drameza.Helpers.FileSystem.FileMove(this.location, newPath))
                    {
                        // Only after a successful move does the series become a folder series at
                        // the new folder; if either step fails, location and singleFile stay as
                        // they were.
                        this.location = newDirectoryPath;
                        this.singleFile = false;
                    }
                }
                return;
            }


            // Lists are gathered once, recursively, before any folder rename or file move below;
            // they follow the folder's rename.
            string gathered = this.location;
            // Every file in every subfolder is listed; files that are neither video nor subtitle
            // take no part in the steps below.
            string[] files = System.IO.Directory.GetFiles(this.location, "*", SearchOption.AllDirectories);
            List<string> videoFiles = new List<string>();
            List<string> subtitleFiles = new List<string>();

            foreach (string file in files)
            {
                if (Drameza.Helpers.FileSystem.FileIsVideo(file))
                {
                    videoFiles.Add(file);
                    continue;
                }

                if (Drameza.Helpers.FileSystem.FileIsSubtitle(file))
                {
                    subtitleFiles.Add(file);
                    continue;
                }
            }

            // rename directory?
            if (configuration.sRenameFolders)
            {
                string rDirectoryName = new DirectoryInfo(this.location).Name;
                string rParentDirectory = Directory.GetParent(this.location).ToString();
                string newDirectoryName = this.NiceTitle();

                // Compared ignoring case, so a name that differs only in letter case is not
                // renamed.
                if (!String.Equals(rDirectoryName, newDirectoryName, StringComparison.OrdinalIgnoreCase))
                {

                    // check if directory already exists
                    if (Drameza.Helpers.FileSystem.DirectoryExists(Path.Combine(rParentDirectory, newDirectoryName)))
                    {

                        // append [DUPLICATE]
                        if (configuration.sRenameMarksFolders)
                        {
                            // Without sRenameMarksFolders the folder keeps its old name when the
                            // target exists; with it, "Wire, The" becomes "Wire, The [DUPLICATE]".
                            newDirectoryName = newDirectoryName + " " + marks["conflict"];
                            if (Drameza.Helpers.FileSystem.DirectoryRename(this.location, Path.Combine(rParentDirectory, newDirectoryName)))
                            {
                                // location follows the folder only when DirectoryRename reports
                                // success; otherwise later steps keep using the old path.
                                this.location = Path.Combine(rParentDirectory, newDirectoryName);
                            }
                        }

                    }
                    else
                    {
                        if (Drameza.Helpers.FileSystem.DirectoryRename(this.location, Path.Combine(rParentDirectory, newDirectoryName)))
                        {
                            this.location = Path.Combine(rParentDirectory, newDirectoryName);
                        }
                    }
                }
            }
            // Rebases the gathered paths onto the possibly renamed folder: with gathered
            // "D:\TV\the wire", location "D:\TV\Wire, The" and file "D:\TV\the wire\S1\a.mkv", the
            // tail "\S1\a.mkv" gives "D:\TV\Wire, The\S1\a.mkv". Without a rename both prefixes
            // match and the paths are unchanged.
            videoFiles = videoFiles.Select(f => this.location + f.Substring(gathered.Length)).ToList();
            subtitleFiles = subtitleFiles.Select(f => this.location + f.Substring(gathered.Length)).ToList();

            // artwork folder
            if (configuration.sArtworkFolder)
            {
                // Series images are downloaded only when a URL is known and the target file is
                // missing, so an existing folder.jpg or fanart.jpg is kept.
                if (this.poster != string.Empty)
                {
                    if (!Drameza.Helpers.FileSystem.FileExists(Path.Combine(this.location, "folder.jpg")))
                    {
                        Drameza.Helpers.FileSystem.FileDownloadImage(this.poster, Path.Combine(this.location, "folder.jpg"));
                    }
                }
                if (this.fanart != string.Empty)
                {
                    if (!Drameza.Helpers.FileSystem.FileExists(Path.Combine(this.location, "fanart.jpg")))
                    {
                        Drameza.Helpers.FileSystem.FileDownloadImage(this.fanart, Path.Combine(this.location, "fanart.jpg"));
                    }
                }

                // Season images go only into "Season N" folders that already exist; season folders
                // created by the moves further down get their images on a later call.
                foreach (Season season in this.seasons)
                {
                    if (season.poster != string.Empty)
                    {
                        if (Drameza.Helpers.FileSystem.DirectoryExists(Path.Combine(this.location, "Season " + season.season)))
                        {
                            if (!Drameza.Helpers.FileSystem.FileExists(Path.Combine(this.location, "Season " + season.season, "folder.jpg")))
                            {
                                Drameza.Helpers.FileSystem.FileDownloadImage(season.poster, Path.Combine(this.location, "Season " + season.season, "folder.jpg"));
                            }
                        }
                    }
                    if (season.fanart != string.Empty)
                    {
                        if (Drameza.Helpers.FileSystem.DirectoryExists(Path.Combine(this.location, "Season " + season.season)))
                        {
                            if (!Drameza.Helpers.FileSystem.FileExists(Path.Combine(this.location, "Season " + season.season, "fanart.jpg")))
                            {
                                Drameza.Helpers.FileSystem.FileDownloadImage(season.fanart, Path.Combine(this.location, "Season " + season.season, "fanart.jpg"));
                            }
                        }
                    }
                }

            }

            // rename video files
            foreach (string videoFile in videoFiles)
            {
                // Each file has its own try, so an error on one file goes to
                // DramezaException.Handle and the loop moves on to the next file.
                try
                {
                    // Scans the lowercased full path for an episode code and uses the leftmost
                    // match: ".s01e05" in "the.wire.s01e05.mkv" gives season 1, episode 5, and "
                    // 2x03" in "show 2x03.avi" gives season 2, episode 3. A code in a folder name
                    // earlier in the path wins over one in the file name.
                    MatchCollection matches = Regex.Matches(videoFile.ToLower(), @"[\. _-]s?(?<season>\d{1,2})[\. _-]?[e|x](?<episode>\d{1,2})", RegexOptions.None);
                    if (matches.Count >= 1)
                    {
                        // Every episode of every season is compared without stopping, so each
                        // episode carrying that season and episode number is updated.
                        foreach (Season season in this.seasons)
                        {
                            foreach (Episode episode in season.episodes)
                            {
                                if (episode.season == Convert.ToInt32(matches[0].Groups["season"].Captures[0].Value) &&
                                    episode.episode == Convert.ToInt32(matches[0].Groups["episode"].Captures[0].Value))
                                {

                                    // we have found the episode match, trying to rename
                                    episode.location = videoFile;

                                    // With rename and season folders, "s01" goes to
                                    // location\Season 1\ plus the episode's nice title and the
                                    // original extension; rename alone puts it in the series root;
                                    // season folders alone keep the file name. Convert.ToInt32
                                    // drops the leading zero, so "01" gives "Season 1".
                                    string newFile = string.Empty;
                                    if (configuration.sRenameFiles)
                                    {
                                        if (configuration.sSeasonFolders)
                                        {
                                            newFile = Path.Combine(this.location, ("Season " + Convert.ToInt32(matches[0].Groups["season"].Captures[0].Value)), episode.NiceTitle(this.title)) + Path.GetExtension(videoFile);
                                        }
                                        else
                                        {
                                            newFile = Path.Combine(this.location, episode.NiceTitle(this.title)) + Path.GetExtension(videoFile);
                                        }
                                    }
                                    else
                                    {
                                        if (configuration.sSeasonFolders)
                                        {
                                            newFile = Path.Combine(this.location, ("Season " + Convert.ToInt32(matches[0].Groups["season"].Captures[0].Value)), Path.GetFileName(videoFile));
                                        } else {
                                            // When location is rooted, videoFile is already a full
                                            // path, so Path.Combine returns it unchanged and the
                                            // comparison below leaves the file where it is.
                                            newFile = Path.Combine(this.location, videoFile);
                                        }
                                    }

                                    // Compared ignoring case, so a file already at its target
                                    // name, in any letter case, is left in place.
                                    if (newFile != String.Empty && videoFile.ToLower() != newFile.ToLower())
                                    {
                                        // An existing file at the target blocks the move, and the
                                        // episode keeps the original path.
                                        if (!Drameza.Helpers.FileSystem.FileExists(Path.Combine(this.location, newFile)))
                                        {
                                            // Creates the "Season N" folder when needed, before
                                            // the rename moves the file into it.
                                            Drameza.Helpers.FileSystem.DirectoryCreate(Directory.GetParent(newFile).ToString());
                                            if (Drameza.Helpers.FileSystem.FileRename(videoFile, newFile))
                                            {
                                                // episode.location holds the new path only after a
                                                // successful rename; otherwise it keeps the original
                                                // path set on the match.
                                                episode.location = newFile;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Drameza.Helpers.DramezaException.Handle(e);
                }
            }

            // rename subtitles files
            foreach (string subtitleFile in subtitleFiles)
            {
                try
                {
                    // Subtitles follow the same matching and target rules as videos. Because they
                    // run after the videos, a matched subtitle leaves its own path in
                    // episode.location.
                    MatchCollection matches = Regex.Matches(subtitleFile.ToLower(), @"[\. _-]s?(?<season>\d{1,2})[\. _-]?[e|x](?<episode>\d{1,2})", RegexOptions.None);
                    if (matches.Count >= 1)
                    {
                        foreach (Season season in this.seasons)
                        {
                            foreach (Episode episode in season.episodes)
                            {
                                if (episode.season == Convert.ToInt32(matches[0].Groups["season"].Captures[0].Value) &&
                                    episode.episode == Convert.ToInt32(matches[0].Groups["episode"].Captures[0].Value))
                                {

                                    // we have found the episode match, trying to rename
                                    episode.location = subtitleFile;

                                    string newFile = string.Empty;
                                    if (configuration.sRenameFiles)
                                    {
                                        if (configuration.sSeasonFolders)
                                        {
                                            newFile = Path.Combine(this.location, ("Season " + Convert.ToInt32(matches[0].Groups["season"].Captures[0].Value)), episode.NiceTitle(this.title)) + Path.GetExtension(subtitleFile);
                                        }
                                        else
                                        {
                                            newFile = Path.Combine(this.location, episode.NiceTitle(this.title)) + Path.GetExtension(subtitleFile);
                                        }
                                    }
                                    else
                                    {
                                        if (configuration.sSeasonFolders)
                                        {
                                            newFile = Path.Combine(this.location, ("Season " + Convert.ToInt32(matches[0].Groups["season"].Captures[0].Value)), Path.GetFileName(subtitleFile));
                                        }
                                        else
                                        {
                                            newFile = Path.Combine(this.location, subtitleFile);
                                        }
                                    }

                                    if (newFile != String.Empty && subtitleFile.ToLower() != newFile.ToLower())
                                    {
                                        if (!Drameza.Helpers.FileSystem.FileExists(Path.Combine(this.location, newFile)))
                                        {
                                            Drameza.Helpers.FileSystem.DirectoryCreate(Directory.GetParent(newFile).ToString());
                                            if (Drameza.Helpers.FileSystem.FileRename(subtitleFile, newFile))
                                            {
                                                episode.location = newFile;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Drameza.Helpers.DramezaException.Handle(e);
                }
            }


            // write xbmc metadata
            if (configuration.metaXbmcSeries)
            {

                // write tvshow.nfo
                Meta.XbmcSerie xbmcSerie = new Meta.XbmcSerie(this, this.configuration);
                // Written at the series root after all moves, so it lands in the final folder.
                Meta.XbmcSerie.Save(Path.Combine(this.location, "tvshow.nfo"), xbmcSerie);

                // write episode.nfo

                // load files again

                files = System.IO.Directory.GetFiles(this.location, "*", SearchOption.AllDirectories);
                // The file list is read again because the moves above changed the paths; only
                // videos get an episode .nfo.
                videoFiles = new List<string>();

                foreach (string file in files)
                {
                    if (Drameza.Helpers.FileSystem.FileIsVideo(file))
                    {
                        videoFiles.Add(file);
                        continue;
                    }
                }

                foreach (string videoFile in videoFiles)
                {
                    try
                    {
                        // RightToLeft makes matches[0] the rightmost episode code in the path, the
                        // one nearest the file name, unlike the leftmost match used for renaming.
                        MatchCollection matches = Regex.Matches(videoFile.ToLower(), @"[\. _-]s?(?<season>\d{1,2})[\. _-]?[e|x](?<episode>\d{1,2})", RegexOptions.RightToLeft);
                        if (matches.Count >= 1)
                        {
                            foreach (Season season in this.seasons)
                            {
                                foreach (Episode episode in season.episodes)
                                {
                                    if (episode.season == Convert.ToInt32(matches[0].Groups["season"].Captures[0].Value) &&
                                        episode.episode == Convert.ToInt32(matches[0].Groups["episode"].Captures[0].Value))
                                    {
                                        Meta.XbmcEpisode xbmcEpisode = new Meta.XbmcEpisode(episode, this);
                                        // The .nfo takes the video's name, "a.mkv" giving "a.nfo",
                                        // and is placed in location\Season N when season folders
                                        // are on and in the series root otherwise, whichever
                                        // folder the video is in.
                                        if (configuration.sSeasonFolders)
                                        {
                                            Meta.XbmcEpisode.Save(
                                                Path.Combine(this.location,
                                                             "Season " + Convert.ToInt32(matches[0].Groups["season"].Captures[0].Value),
                                                             Path.GetFileNameWithoutExtension(videoFile)) + ".nfo",
                                                xbmcEpisode);
                                        } else
                                        {
                                            Meta.XbmcEpisode.Save(
                                                    Path.Combine(this.location,
                                                                 Path.GetFileNameWithoutExtension(videoFile)) + ".nfo",
                                                    xbmcEpisode);
                                        }
                                        // Ends only the episode loop of the current season; the
                                        // season loop goes on, so the other seasons are still
                                        // checked.
                                        break;

                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Drameza.Helpers.DramezaException.Handle(e);
                    }
                }


            }

        }

        public string NiceTitle()
        {
            string title = this.title;

            // Splitting on every invalid file-name character and joining the pieces removes them:
            // on Windows "Law & Order: SVU" becomes "Law & Order SVU".
            title = string.Join("", title.Split(Path.GetInvalidFileNameChars()));

            // Reads configuration, so this needs Handle to have stored it first.
            if (configuration.sRenameSortFolders)
            {
                // A leading "the " in any letter case moves to the end: "The Office" becomes
                // "Office, The". A title of just "The" has no trailing space and stays as it is.
                if (title.ToLower().IndexOf("the ") == 0)
                {
                    title = title.Substring("the ".Length);
                    title = title + ", The";
                }
            }

            // remove point at the end
            title = title.TrimEnd('.');

            // "Agents of S.H.I.E.L.D." comes back as "Agents of S.H.I.E.L.D"; a title made only of
            // dots comes back empty.
            return title;
        }

    }
}
