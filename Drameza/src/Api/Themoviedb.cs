/*
 * Queries the movie service's JSON API over HTTP GET and maps the replies onto plain classes.
 * SearchByTitle returns the result list, whose entries carry only an id, and SearchById fetches
 * the full details for one id. Both build a path holding the key and pass it to Get, which sends
 * the request and deserializes the body by matching JSON keys to the lowercase property names, so
 * renaming a property breaks that mapping and properties missing from a reply keep their defaults.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace Drameza.Api.Apis
{
    /// <summary>
    /// The movie service's API v3. Its key is read from the appSettings key "ThemoviedbKey".
    /// </summary>
    public class Themoviedb
    {
        private static string url = "http://api.themoviedb.org/3/";
        private static string key = ConfigurationManager.AppSettings["ThemoviedbKey"];

        public ISearchResult SearchByTitle(string title)
        {
            // Escaping keeps reserved characters inside the query: the title "Up & Away" is sent
            // as Up%20%26%20Away, so the ampersand does not start a new parameter.
            return Get<ISearchResult>("search/movie?api_key=" + key + "&query=" + System.Uri.EscapeDataString(title));
        }

        /// <returns>The movie's details, or null when the id is unknown</returns>
        public ISearchResultInfo SearchById(int id)
        {
            try
            {
                return Get<ISearchResultInfo>("movie/" + id + "?api_key=" + key);
            }
            catch (WebException e) when (Thetvdb.NotFound(e))
            {
                // Only a 404 becomes null; timeouts and other status codes leave the WebException
                // to the caller, because Thetvdb.NotFound requires a response whose status is
                // NotFound.
                return null;
            }
        }

        private T Get<T>(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(url + path);
            request.Method = "GET";
            request.Accept = "application/json";

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var sr = new StreamReader(response.GetResponseStream()))
            {
                return new JavaScriptSerializer().Deserialize<T>(sr.ReadToEnd());
            }
        }
    }

    public class ISearchResult
    {
        public List<ISearchResultMovie> results { get; set; }
    }

    public class ISearchResultMovie
    {
        public int id { get; set; }
    }

    public class ISearchResultInfo
    {
        public int id { get; set; }
        public string imdb_id { get; set; }
        public string title { get; set; }
        public string original_title { get; set; }
        public string overview { get; set; }
        public string tagline { get; set; }
        public string release_date { get; set; }
        public string poster_path { get; set; }
        public string backdrop_path { get; set; }
        public string vote_average { get; set; }
        public int vote_count { get; set; }
        public int runtime { get; set; }
        public ISearchResultName belongs_to_collection { get; set; }
        public List<ISearchResultName> genres { get; set; }
        public List<ISearchResultName> production_companies { get; set; }
        public List<ISearchResultName> production_countries { get; set; }
    }

    /// <summary>
    /// A collection, genre, company or country: Movie reads only its name.
    /// </summary>
    public class ISearchResultName
    {
        public string name { get; set; }
    }
}
