/*
 * Runs the GalraTra service against a throwaway Library and reads the results back from disk, the
 * log, the reports file and service.collection. OnStart, OnStop, MoviesScan and SeriesScan are
 * invoked by name through Library.Call. Settings are written with Config.Save before the calls
 * that must see them. The end-to-end test starts the service, polls with Library.WaitFor until the
 * sorted files appear, and only then calls OnStop.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Drameza.Classes;
using Drameza.Helpers;
using Xunit;

namespace Drameza.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartLogsAndReportsTheMachineThenStopLogs()
        {
            using (new Library())
            {
                GalraTra service = new GalraTra();
                Library.Call(service, "OnStart", new object[] { new string[0] });
                // Reporting does not finish inside OnStart, so the test polls for the reports file
                // with a limit of 10 before it stops the service.
                Library.WaitFor(() => File.Exists(Library.Reports), 10);
                Library.Call(service, "OnStop");

                string log = File.ReadAllText(Path.Combine(Library.Bin, "Log", "log.txt"));
                Assert.Contains("Service started...", log);
                Assert.Contains("Service ended", log);
                // The first line of the reports file is one JSON object. Its uid must be
                // non-empty, and its version_id must equal Version.id.
                var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllLines(Library.Reports)[0]);
                Assert.NotEqual(string.Empty, report["uid"]);
                Assert.Equal(Version.id, report["version_id"]);
            }
        }

        [Fact]
        public void MovieScanTakesLongClipsAndSeriesScanShorterOnes()
        {
            using (Library library = new Library())
            {
                // The settings are saved before the service is constructed, so both scans below
                // read them.
                Config.Save(library.Config(false));
                library.Clip(20, library.Movies, "feature.mp4");
                library.Clip(12, library.Movies, "short.mp4");
                library.Clip(12, library.Series, "episode.mp4");
                library.Clip(12, library.Series, "Show", "a.mp4");
                GalraTra service = new GalraTra();
                Library.Call(service, "MoviesScan");
                Library.Call(service, "SeriesScan");

                // Of the two clips under Movies, only the one made with 20 is kept. The clip made
                // with 12 is left out.
                Assert.Equal(new[] { Path.Combine(library.Movies, "feature.mp4") }, service.collection.movies.Select(m => m.location));
                // Clips made with 12 are accepted under Series. A clip inside a subfolder is
                // listed by that folder, Show, while a loose clip keeps its own file path, and the
                // folder entry comes first.
                Assert.Equal(new[] { Path.Combine(library.Series, "Show"), Path.Combine(library.Series, "episode.mp4") }, service.collection.series.Select(s => s.location));
            }
        }

        [Fact]
        public void ScanDropsEntriesGoneFromDiskOrUnderNoRoot()
        {
            using (Library library = new Library())
            {
                Config.Save(library.Config(false));
                string kept = library.Clip(20, library.Movies, "Kept", "kept.mp4");
                GalraTra service = new GalraTra();
                // The Kept entry points at its folder, so the scan must match kept.mp4 to it
                // instead of adding a second entry.
                service.collection.movies.Add(new Movie(Path.GetDirectoryName(kept), "Kept"));
                service.collection.movies.Add(new Movie(library.Clip(20, library.Movies, "gone.mp4"), "gone"));
                service.collection.movies.Add(new Movie(library.Clip(20, library.Series, "elsewhere.mp4"), "elsewhere"));
                // The file is deleted after its entry was added, so the entry now points at
                // nothing on disk.
                File.Delete(Path.Combine(library.Movies, "gone.mp4"));
                Library.Call(service, "MoviesScan");

                // After the scan, only the Kept folder is left. The deleted file is dropped, and
                // so is the entry under the Series root.
                Assert.Equal(new[] { Path.GetDirectoryName(kept) }, service.collection.movies.Select(m => m.location));
            }
        }

        [Fact]
        public void ServiceSortsBothLibrariesAndKeepsItsCatalogue()
        {
            using (Library library = new Library())
            {
                library.Clip(20, library.Movies, "Blade.Runner.mp4");
                library.Clip(20, library.Series, "The Wire", "the.wire.s01e01.mp4");
                File.WriteAllText(Path.Combine(library.Series, "The Wire", "the.wire.s01e01.srt"), "1");
                library.Clip(20, library.Series, "the.wire.s01e02.mp4");
                string movie = Path.Combine(library.Movies, "Blade Runner (1982)");
                string season = Path.Combine(library.Series, "The Wire", "Season 1");

                GalraTra service = new GalraTra();
                Library.Call(service, "OnStart", new object[] { new string[0] });
                // Saved after the start: the service reads its settings again on every pass
                Config config = library.Config(true);
                config.sRenameSortFolders = false;
                Config.Save(config);
                // Sorting happens in the background, so the test polls for both .nfo files for up
                // to 60 before it stops the service.
                Library.WaitFor(() => File.Exists(Path.Combine(movie, "Blade Runner (1982).nfo")) && File.Exists(Path.Combine(season, "The Wire - S01E02 - The Detail.nfo")), 60);
                Library.Call(service, "OnStop");

                // The movie is moved into a folder named after its title and year, with its clip
                // renamed to match and an .nfo, a dvdid.xml, fanart.jpg and folder.jpg beside it.
                Assert.Equal(new[] { "Blade Runner (1982).dvdid.xml", "Blade Runner (1982).mp4", "Blade Runner (1982).nfo", "fanart.jpg", "folder.jpg" },
                             Directory.GetFiles(movie).Select(Path.GetFileName).OrderBy(f => f));
                // The subtitle is renamed along with its clip. The loose s01e02 clip from the
                // Series root ends up in the same Season 1 folder.
                Assert.Equal(new[] { "The Wire - S01E01 - The Target.mp4", "The Wire - S01E01 - The Target.nfo", "The Wire - S01E01 - The Target.srt", "The Wire - S01E02 - The Detail.mp4", "The Wire - S01E02 - The Detail.nfo" },
                             Directory.GetFiles(season).Select(Path.GetFileName).Where(f => f != "folder.jpg").OrderBy(f => f));
                Assert.True(File.Exists(Path.Combine(library.Series, "The Wire", "tvshow.nfo")));
                Assert.True(File.Exists(Path.Combine(library.Series, "The Wire", "folder.jpg")));
                // A freshly constructed service still lists the series with its id and folder, so
                // the catalogue outlives the service that built it.
                Assert.Contains(new GalraTra().collection.series, s => s.id == 79126 && s.location == Path.Combine(library.Series, "The Wire"));
            }
        }
    }
}
