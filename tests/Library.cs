using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Drameza.Classes;
using Drameza.Helpers;
using Drameza.Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Drameza.Tests
{
    /// <summary>
    /// A fresh sample library with a movie and a series root, the stand-in server as the web proxy,
    /// and no Config.xml, Collection.bee or logs beside the executable.
    /// </summary>
    public class Library : IDisposable
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Config).Assembly.Location);
        public static readonly string Reports = Path.Combine(Bin, "reports.txt");
        static Server server;

        public string Movies, Series;

        public Library()
        {
            if (server == null)
            {
                server = new Server(Path.Combine(Bin, "data.json"), Reports, 0);
                server.Start();
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
            }
            foreach (string file in new[] { "Config.xml", "Collection.bee", Reports })
                File.Delete(Path.Combine(Bin, file));
            FileSystem.DirectoryDelete(Path.Combine(Bin, "Log"));
            // No separator before the GUID: the episode pattern would read "-6e0..." as season 6, episode 0
            string root = Path.Combine(Path.GetTempPath(), "drameza" + Guid.NewGuid().ToString("N"));
            Movies = Directory.CreateDirectory(Path.Combine(root, "Movies")).FullName;
            Series = Directory.CreateDirectory(Path.Combine(root, "Series")).FullName;
        }

        /// <summary>
        /// Copies the 20- or 12-minute sample clip to a path under a root, creating its folders.
        /// </summary>
        public string Clip(int minutes, params string[] path)
        {
            string target = Path.Combine(path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(Path.Combine(Bin, "data", "clip" + minutes + ".mp4"), target);
            return target;
        }

        public Config Config(bool options)
        {
            Config config = new Config();
            config.mFileNames.Add(new DirectoryLocation() { Name = Movies, Type = "movie" });
            config.sFileNames.Add(new DirectoryLocation() { Name = Series, Type = "serie" });
            foreach (FieldInfo field in typeof(Config).GetFields().Where(f => f.FieldType == typeof(bool) && f.Name != "toSave"))
                field.SetValue(config, options);
            return config;
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        public static void WaitFor(Func<bool> done, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; )
                Thread.Sleep(250);
        }

        public void Dispose()
        {
            FileSystem.DirectoryDelete(Path.GetDirectoryName(Movies));
        }
    }
}
