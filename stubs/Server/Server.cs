// Stand-in for the online services that Drameza calls, none of which this machine can reach: the
// movie service (API v3) and its image host, the series service (XML API) and its banner host, the
// service's report and the panel's version check. It listens on 127.0.0.1 only and is reached as an
// HTTP proxy (http_proxy, or WebRequest.DefaultWebProxy), so it sees each request's host and path.
// Every answer is computed from the data set in data.json; each report is appended to a file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Drameza.Stubs
{
    public class Server
    {
        private TcpListener listener;
        private Dictionary<string, object> data;
        private string reportFile;
        private HashSet<string> images = new HashSet<string>();
        private JavaScriptSerializer json = new JavaScriptSerializer();

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public Server(string dataFile, string reportFile, int port)
        {
            this.data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile));
            this.reportFile = reportFile;
            this.listener = new TcpListener(IPAddress.Loopback, port);

            foreach (Dictionary<string, object> movie in List("movies"))
                foreach (string key in new[] { "poster_path", "backdrop_path" })
                    if (movie[key] != null)
                        images.Add("d3gtl9l2a4fn1j.cloudfront.net/t/p/original" + movie[key]);
            foreach (Dictionary<string, object> serie in List("series"))
                foreach (Dictionary<string, object> item in new[] { serie }.Concat(Items(serie, "banners")).Concat(Items(serie, "episodes")))
                    foreach (string key in new[] { "poster", "fanart", "BannerPath", "filename" })
                        if (item.ContainsKey(key) && (string)item[key] != string.Empty)
                            images.Add("thetvdb.com/banners/" + item[key]);
        }

        public static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Server server = new Server(args.Length > 0 ? args[0] : Path.Combine(folder, "data.json"),
                                       args.Length > 1 ? args[1] : Path.Combine(folder, "reports.txt"),
                                       args.Length > 2 ? int.Parse(args[2]) : 8642);
            server.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + server.Port + ", reports go to " + server.reportFile);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                // Request line and headers, up to the blank line
                StringBuilder head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        return;
                    head.Append((char)b);
                }
                string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string[] request = lines[0].Split(' ');
                Match length = Regex.Match(head.ToString(), @"Content-Length: *(\d+)", RegexOptions.IgnoreCase);
                byte[] body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
                for (int read = 0; read < body.Length; )
                    read += stream.Read(body, read, body.Length - read);

                string status = "200 OK", type = "text/xml";
                byte[] answer;
                try
                {
                    answer = Answer(request[0], new Uri(request[1]), Encoding.UTF8.GetString(body), ref type);
                }
                catch (KeyNotFoundException)
                {
                    status = "404 Not Found";
                    answer = Encoding.UTF8.GetBytes("Not found");
                    type = "text/plain";
                }
                byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(answer, 0, answer.Length);
            }
        }

        /// <summary>
        /// Computes the answer to one request; KeyNotFoundException stands for 404.
        /// </summary>
        private byte[] Answer(string method, Uri uri, string body, ref string type)
        {
            string path = uri.AbsolutePath;
            Dictionary<string, string> query = uri.Query.TrimStart('?').Split('&').Where(p => p.Contains("="))
                .ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => Uri.UnescapeDataString(p.Substring(p.IndexOf('=') + 1).Replace('+', ' ')));
            Match match;

            if (images.Contains(uri.Host + path))
            {
                type = "image/jpeg";
                // The image hosts serve each poster, backdrop or banner as its own picture,
                // whereas this stub answers every image path gathered from data.json with the same
                // blank 16×16 JPEG, so a test can only check that an image file was written, not
                // what it shows.
                return Placeholder();
            }
            if (uri.Host == "api.themoviedb.org")
            {
                type = "application/json";
                if (path == "/3/search/movie")
                {
                    var results = Find(List("movies"), "title", query["query"])
                        .Select(m => new { id = m["id"], title = m["title"], original_title = m["original_title"], release_date = m["release_date"], poster_path = m["poster_path"], overview = m["overview"] }).ToList();
                    // Movie search in API v3 splits its matches into pages of 20 results, whereas
                    // this stub puts every match on page 1 and always reports total_pages as 1.
                    return Encoding.UTF8.GetBytes(json.Serialize(new { page = 1, results = results, total_pages = 1, total_results = results.Count }));
                }
                if ((match = Regex.Match(path, @"^/3/movie/(\d+)$")).Success)
                    return Encoding.UTF8.GetBytes(json.Serialize(Item("movies", int.Parse(match.Groups[1].Value))));
            }
            if (uri.Host == "thetvdb.com")
            {
                if (path == "/api/GetSeries.php")
                    return Xml("Data", Find(List("series"), "SeriesName", query["seriesname"])
                        .Select(s => Element("Series", new Dictionary<string, object>() { { "seriesid", s["id"] }, { "SeriesName", s["SeriesName"] }, { "Overview", s["Overview"] }, { "FirstAired", s["FirstAired"] }, { "id", s["id"] } })));
                if ((match = Regex.Match(path, @"/series/(\d+)/all/en\.xml$")).Success)
                {
                    Dictionary<string, object> serie = Item("series", int.Parse(match.Groups[1].Value));
                    return Xml("Data", new[] { Element("Series", serie) }.Concat(Items(serie, "episodes").Select(e => Element("Episode", e))));
                }
                if ((match = Regex.Match(path, @"/series/(\d+)/banners\.xml$")).Success)
                    return Xml("Banners", Items(Item("series", int.Parse(match.Groups[1].Value)), "banners").Select(b => Element("Banner", b)));
            }
            if (method == "POST" && uri.Host == "api.mediacatalog.example" && path == "/v2/user")
            {
                File.AppendAllText(reportFile, body.Substring(body.IndexOf("data=") + 5) + Environment.NewLine);
                type = "application/json";
                return Encoding.UTF8.GetBytes("{}");
            }
            if (uri.Host == "api.mediasorter.example" && path == "/v2/version")
            {
                type = "application/json";
                return Encoding.UTF8.GetBytes(json.Serialize(data["version"]));
            }
            throw new KeyNotFoundException();
        }

        private IEnumerable<Dictionary<string, object>> List(string name)
        {
            return Items(data, name);
        }

        private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> parent, string name)
        {
            return ((System.Collections.IEnumerable)parent[name]).Cast<Dictionary<string, object>>();
        }

        private Dictionary<string, object> Item(string list, int id)
        {
            Dictionary<string, object> item = List(list).FirstOrDefault(i => (int)i["id"] == id);
            if (item == null)
                throw new KeyNotFoundException();
            return item;
        }

        /// <summary>
        /// Titles whose words are all in the query, or that hold every word of the query,
        /// case-insensitive, with any character but a letter or a digit read as a separator; the
        /// longest title, the closest match, comes first.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Find(IEnumerable<Dictionary<string, object>> items, string key, string query)
        {
            string[] wanted = Words(query);
            return items.Where(i => wanted.Length > 0 && (!Words((string)i[key]).Except(wanted).Any() || !wanted.Except(Words((string)i[key])).Any()))
                        .OrderByDescending(i => ((string)i[key]).Length);
        }

        private static string[] Words(string text)
        {
            return Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+").Where(w => w != string.Empty).ToArray();
        }

        /// <summary>
        /// One XML element holding each plain value of the item as a child element.
        /// </summary>
        private static string Element(string name, Dictionary<string, object> item)
        {
            return "<" + name + ">" + string.Concat(item.Where(p => !(p.Value is System.Collections.ArrayList))
                .Select(p => "<" + p.Key + ">" + SecurityElement.Escape(Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture)) + "</" + p.Key + ">")) + "</" + name + ">";
        }

        private static byte[] Xml(string root, IEnumerable<string> elements)
        {
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\n<" + root + ">" + string.Concat(elements) + "</" + root + ">");
        }

        /// <summary>
        /// A blank image.
        /// </summary>
        private static byte[] Placeholder()
        {
            using (Bitmap bitmap = new Bitmap(16, 16))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }
    }
}
