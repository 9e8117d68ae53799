/*
 * Turns a movie, a series or an episode into an XML metadata document and writes it to disk. Each
 * class's constructor copies the fields it needs from the source object, and a series and an
 * episode are passed in together so the episode can take the series studio. Public fields and the
 * array properties become child elements named exactly as the members, under the root name given
 * by each class's XmlRoot. Each static Save writes one object to a path, never overwrites a file
 * that already exists, and sends any exception to DramezaException.Handle instead of throwing it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using Drameza.Classes;
using Drameza.Helpers;

namespace Drameza.Meta
{
    /// <summary>
    /// Root element is "Movie"; the field names below are written verbatim as element names, so
    /// renaming a field changes the output format.
    /// </summary>
    [Serializable, XmlRoot("Movie")]
    public class XbmcMovie
    {
        public string id = string.Empty;
        public string title = string.Empty;
        public string original_title = string.Empty;
        public string outline = string.Empty;
        public string plot = string.Empty;
        public string set = string.Empty;
        public string year = string.Empty;
        public double rating = 0.0;
        public int votes = 0;
        public int runtime = 0;
        public string thumb = string.Empty;
        public string fanart = string.Empty;

        /// <summary>
        /// Because of XmlElement, each entry becomes its own repeated genre element rather than one
        /// wrapper element; when the array is left null, no genre element is written at all.
        /// </summary>
        [XmlElement("genre")]
        public string[] genre { get; set; }
        [XmlElement("studio")]
        public string[] studio { get; set; }
        [XmlElement("country")]
        public string[] country { get; set; }

        /// <summary>
        /// Copies metadata from the movie, keeping the configuration only to decide whether artwork
        /// paths are included.
        /// </summary>
        public XbmcMovie(Movie movie, Config configuration)
        {
            this.id = movie.imdb_id;
            this.title = movie.title;
            this.original_title = movie.original_title;
            this.set = movie.set;
            this.outline = movie.tagline;
            this.plot = movie.overview;
            this.year = movie.release.Year.ToString();
            // Rounds to two decimals, so a rating of 7.456 is written as 7.46; series ratings are
            // copied without rounding.
            this.rating = Math.Round(movie.rating, 2);
            this.votes = movie.ratings;
            this.runtime = movie.runtime;

            // The array stays null when the movie has no genres, which drops the element from the
            // XML; studios and countries below follow the same rule.
            if (movie.genres.Count() > 0)
            {
                this.genre = new string[movie.genres.Count()];
                for (int g = 0; g < movie.genres.Count(); g++)
                {
                    this.genre[g] = movie.genres[g];
                }
            }

            if (movie.studios.Count() > 0)
            {
                this.studio = new string[movie.studios.Count()];
                for (int s = 0; s < movie.studios.Count(); s++)
                {
                    this.studio[s] = movie.studios[s];
                }
            }

            if (movie.countries.Count() > 0)
            {
                this.country = new string[movie.countries.Count()];
                for (int c = 0; c < movie.countries.Count(); c++)
                {
                    this.country[c] = movie.countries[c];
                }
            }

            // Thumb is set only when artwork folders are enabled for movies, the movie has a
            // poster value, and folder.jpg exists in the movie's location; otherwise it stays
            // empty. Fanart below uses the same three checks with fanart.jpg.
            if (configuration.mArtworkFolder && movie.poster != string.Empty && FileSystem.FileExists(Path.Combine(movie.location, "folder.jpg")))
            {
                this.thumb = Path.Combine(movie.location, "folder.jpg");
            }

            if (configuration.mArtworkFolder && movie.fanart != string.Empty && FileSystem.FileExists(Path.Combine(movie.location, "fanart.jpg")))
            {
                this.fanart = Path.Combine(movie.location, "fanart.jpg");
            }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build the type, even though
        /// only the other constructor fills it.
        /// </summary>
        public XbmcMovie()
        {
        }

        /// <summary>
        /// Returns without writing when the path already exists, so existing metadata is never
        /// replaced. Failures to create or write the file are passed to the handler and do not
        /// reach the caller.
        /// </summary>
        public static void Save(string path, XbmcMovie metadata)
        {
            try
            {
                if (FileSystem.FileExists(path))
                {
                    return;
                }
                // FileMode.Create would truncate an existing file, but the check above means this
                // point is only reached when the file did not exist.
                XmlSerializer serializer = new XmlSerializer(typeof(XbmcMovie));
                using (FileStream file = new FileStream(path, FileMode.Create))
                {
                    serializer.Serialize(file, metadata);
                }
            }
            catch (Exception ex)
            {
                DramezaException.Handle(ex);
            }
        }
    }

    /// <summary>
    /// Root element is "tvshow"; title and show_title both carry the series title.
    /// </summary>
    [Serializable, XmlRoot("tvshow")]
    public class XbmcSerie
    {
        public int id = 0;
        public string title = string.Empty;
        public string show_title = string.Empty;
        public string year = string.Empty;
        public string outline = string.Empty;
        public string plot = string.Empty;
        public string tagline = string.Empty;
        public string premiered = string.Empty;
        public string status = string.Empty;
        public string aired = string.Empty;
        public string studio = string.Empty;
        public double rating = 0.0;
        public int votes = 0;
        public int runtime = 0;
        public string thumb = string.Empty;
        public string fanart = string.Empty;

        [XmlElement("genre")]
        public string[] genre { get; set; }
        [XmlElement("country")]
        public string[] country { get; set; }

        /// <summary>
        /// Both outline and plot receive the series overview, and only genres are copied into an
        /// array, so the country element is never written for a series.
        /// </summary>
        public XbmcSerie(Serie serie, Config configuration)
        {
            this.id = serie.id;
            this.title = serie.title;
            this.outline = serie.overview;
            this.plot = serie.overview;
            this.show_title = serie.title;
            // The invariant culture and fixed pattern keep the premiered value as four-digit year,
            // two-digit month and two-digit day, whatever culture the machine uses.
            this.premiered = serie.first_aired.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            this.year = serie.first_aired.Year.ToString();
            this.studio = serie.studio;
            this.rating = serie.rating;
            this.votes = serie.ratings;
            this.runtime = serie.runtime;
            this.status = serie.status;

            if (serie.genres.Count() > 0)
            {
                this.genre = new string[serie.genres.Count()];
                for (int g = 0; g < serie.genres.Count(); g++)
                {
                    this.genre[g] = serie.genres[g];
                }
            }

            // Uses the series artwork setting rather than the movie one, with the same poster,
            // fanart and file existence checks against the series location.
            if (configuration.sArtworkFolder && serie.poster != string.Empty && FileSystem.FileExists(Path.Combine(serie.location, "folder.jpg")))
            {
                this.thumb = Path.Combine(serie.location, "folder.jpg");
            }

            if (configuration.sArtworkFolder && serie.fanart != string.Empty && FileSystem.FileExists(Path.Combine(serie.location, "fanart.jpg")))
            {
                this.fanart = Path.Combine(serie.location, "fanart.jpg");
            }
        }

        public XbmcSerie()
        {
        }

        /// <summary>
        /// Same write-once behaviour as the movie Save: an existing file is left untouched and
        /// errors go to the handler.
        /// </summary>
        public static void Save(string path, XbmcSerie metadata)
        {
            try
            {
                if (FileSystem.FileExists(path))
                {
                    return;
                }

                XmlSerializer serializer = new XmlSerializer(typeof(XbmcSerie));
                using (FileStream file = new FileStream(path, FileMode.Create))
                {
                    serializer.Serialize(file, metadata);
                }
            }
            catch (Exception ex)
            {
                DramezaException.Handle(ex);
            }
        }
    }

    /// <summary>
    /// Root element is "episodedetails"; unlike the other two classes it has no artwork folder
    /// logic.
    /// </summary>
    [Serializable, XmlRoot("episodedetails")]
    public class XbmcEpisode
    {
        public int id = 0;
        public string title = string.Empty;
        public string plot = string.Empty;
        public double rating = 0;
        public int votes = 0;
        public int season = 0;
        public int episode = 0;
        public string thumb = string.Empty;
        public string aired = string.Empty;
        public string studio = string.Empty;

        /// <summary>
        /// Takes the owning series only for its studio, since the episode itself supplies every
        /// other value.
        /// </summary>
        public XbmcEpisode(Episode e, Serie s)
        {
            this.id = e.id;
            this.title = e.title;
            this.plot = e.overview;
            this.rating = e.rating;
            this.votes = e.ratings;
            this.season = e.season;
            this.episode = e.episode;
            this.thumb = e.thumb;
            // The air date is copied as the episode already holds it, without the date formatting
            // applied to a series premiere.
            this.aired = e.first_aired;
            this.studio = s.studio;
        }

        public XbmcEpisode()
        {
        }

        /// <summary>
        /// Same write-once rule as the other Save methods, so existing episode metadata on disk is
        /// kept.
        /// </summary>
        public static void Save(string path, XbmcEpisode metadata)
        {
            try
            {
                if (FileSystem.FileExists(path))
                {
                    return;
                }

                XmlSerializer serializer = new XmlSerializer(typeof(XbmcEpisode));
                using (FileStream file = new FileStream(path, FileMode.Create))
                {
                    serializer.Serialize(file, metadata);
                }
            }
            catch (Exception ex)
            {
                DramezaException.Handle(ex);
            }
        }
    }
}
