/*
 * Reads a series and all its episodes from the series service's XML API and groups them into
 * seasons. A title search keeps only the first match and looks it up again by id, so both paths
 * end in SearchById. That method makes two requests, one for the full record and one for the
 * banner list. The Text, Number and Image helpers turn missing elements into empty text, zero or
 * null, and Season files each episode and poster under its season.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Xml.Linq;

using Drameza.Classes;

namespace Drameza.Api.Apis
{
    /// <summary>
    /// The series service's XML API. Its key is read from the appSettings key "ThetvdbKey".
    /// </summary>
    public class Thetvdb
    {
        private static string url = "http://thetvdb.com/api/";
        private static string banners = "http://thetvdb.com/banners/";
        private static string key = ConfigurationManager.AppSettings["ThetvdbKey"];

        /// <returns>The first series found, with its seasons, or null when nothing is found</returns>
        public ISearchResultSerie SearchByTitle(string title)
        {
            // Only the first Series element of the reply is used; int.Parse below throws when its
            // seriesid is missing or not an integer.
            XElement series = Get("GetSeries.php?seriesname=" + System.Uri.EscapeDataString(title)).Element("Series");
            if (series == null)
                return null;
            return SearchById(int.Parse(Text(series, "seriesid")));
        }

        /// <returns>The series with its seasons, or null when the id is unknown</returns>
        public ISearchResultSerie SearchById(int id)
        {
            XElement data;
            try
            {
                data = Get(key + "/series/" + id + "/all/en.xml");
            }
            catch (WebException e) when (NotFound(e))
            {
                return null;
            }

            XElement series = data.Element("Series");
            ISearchResultSerie result = new ISearchResultSerie();
            result.id = int.Parse(Text(series, "id"));
            result.title = Text(series, "SeriesName");
            result.overview = Text(series, "Overview");
            result.poster_path = Image(series, "poster");
            result.fanart_path = Image(series, "fanart");
            result.first_aired = Text(series, "FirstAired");
            result.studio = Text(series, "Network");
            result.rating = Number(series, "Rating");
            // Casting truncates, so a RatingCount of "12.0" becomes 12 and a missing one becomes
            // 0.
            result.ratings = (int)Number(series, "RatingCount");
            result.runtime = (int)Number(series, "Runtime");
            result.status = Text(series, "Status");
            result.genre = Text(series, "Genre");

            foreach (XElement e in data.Elements("Episode"))
            {
                Episode episode = new Episode();
                episode.id = int.Parse(Text(e, "id"));
                episode.title = Text(e, "EpisodeName");
                episode.overview = Text(e, "Overview");
                episode.rating = Number(e, "Rating");
                episode.ratings = (int)Number(e, "RatingCount");
                episode.season = (int)Number(e, "SeasonNumber");
                episode.episode = (int)Number(e, "EpisodeNumber");
                episode.thumb = Image(e, "filename") ?? string.Empty;
                episode.first_aired = Text(e, "FirstAired");
                // Seasons are created when their number is first seen, so the list follows that
                // order rather than numeric order.
                Season(result, episode.season).episodes.Add(episode);
            }

            // Season posters: the first DVD-cover banner of each season
            foreach (XElement banner in Get(key + "/series/" + id + "/banners.xml").Elements("Banner"))
            {
                // This request is outside the try above, so its failure reaches the caller even
                // though the series was already read.
                if (Text(banner, "BannerType") == "season" && Text(banner, "BannerType2") == "season")
                {
                    Season season = Season(result, (int)Number(banner, "Season"));
                    // The empty check keeps the first banner for each season; a banner with no
                    // path leaves the poster empty, so a later banner can still fill it.
                    if (season.poster == string.Empty)
                        season.poster = Image(banner, "BannerPath") ?? string.Empty;
                }
            }
            return result;
        }

        private static Season Season(ISearchResultSerie serie, int number)
        {
            // Returns the season with this number, adding an empty one when it is absent, so
            // callers always get a season to fill.
            Season season = serie.seasons.Find(s => s.season == number);
            if (season == null)
            {
                season = new Season() { season = number };
                serie.seasons.Add(season);
            }
            return season;
        }

        private static XElement Get(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(url + path);
            request.Method = "GET";

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                return XDocument.Load(response.GetResponseStream()).Root;
            }
        }

        internal static bool NotFound(WebException e)
        {
            // A request that failed without a response, such as a timeout, has no HttpWebResponse
            // and yields false.
            return e.Response is HttpWebResponse && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound;
        }

        private static string Text(XElement parent, string name)
        {
            XElement element = parent.Element(name);
            return element == null ? string.Empty : element.Value;
        }

        private static double Number(XElement parent, string name)
        {
            double value;
            // The invariant culture makes "8.5" read as 8.5 on any machine; when parsing fails,
            // value stays 0 and is returned.
            double.TryParse(Text(parent, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return value;
        }

        /// <returns>The image's full address, or null when the service has none</returns>
        private static string Image(XElement parent, string name)
        {
            // A relative path is appended to the banners base address, and empty text gives null.
            return Text(parent, name) == string.Empty ? null : banners + Text(parent, name);
        }
    }

    public class ISearchResultSerie
    {
        public int id;
        public string title;
        public string overview;
        public string poster_path;
        public string fanart_path;
        public string first_aired;
        public string studio;
        public double rating;
        public int ratings;
        public int runtime;
        public string status;
        public string genre;
        public List<Season> seasons = new List<Season>();
    }
}
