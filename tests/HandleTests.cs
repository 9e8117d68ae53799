using System;
using System.IO;
using System.Linq;
using Drameza.Classes;
using Drameza.Helpers;
using Xunit;

namespace Drameza.Tests
{
    public class HandleTests
    {
        /// <summary>
        /// With title "Blade Runner" and release 1982, the expected names in these tests all start
        /// with "Blade Runner (1982)".
        /// </summary>
        static Movie BladeRunner(string location)
        {
            return new Movie(location, "blade runner") { id = 78, title = "Blade Runner", release = new DateTime(1982, 6, 25) };
        }

        static string[] Files(string folder)
        {
            // Paths come back relative to the folder and sorted ordinally. For example, "Blade
            // Runner (1982) [DUPLICATE].mp4" sorts before "Blade Runner (1982)/…", because a space
            // (0x20) is lower than either path separator.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void LooseMovieMovesIntoItsFolderOrIsMarkedDuplicate()
        {
            using (Library library = new Library())
            {
                // Config(true) turns on every bool option of Config except toSave.
                Config config = library.Config(true);
                Movie first = BladeRunner(library.Clip(20, library.Movies, "br.mp4"));
                first.Handle(config);
                // The first copy is expected to move into a new titled folder, which becomes its
                // location. The second copy of the same movie is expected to stay in the root,
                // renamed with [DUPLICATE].
                Assert.Equal(Path.Combine(library.Movies, "Blade Runner (1982)"), first.location);
                Assert.False(first.singleFile);

                BladeRunner(library.Clip(20, library.Movies, "br2.mp4")).Handle(config);
                Assert.Equal(new[] { "Blade Runner (1982) [DUPLICATE].mp4", Path.Combine("Blade Runner (1982)", "Blade Runner (1982).mp4") }, Files(library.Movies));
            }
        }

        [Fact]
        public void FolderRenameSortsTheAndMarksEmptyAndDuplicateFolders()
        {
            using (Library library = new Library())
            {
                Config config = library.Config(false);
                // Only these options are on, so nothing is moved out of the root: folders are
                // renamed in place, and the video gets an XBMC .nfo beside it.
                config.mRenameFolders = config.mRenameSortFolders = config.mRenameMarksFolders = config.mRenameFiles = config.metaXbmcMovies = true;
                Movie matrix = new Movie(Path.GetDirectoryName(library.Clip(20, library.Movies, "matrix", "m.mp4")), "matrix") { title = "The Matrix", release = new DateTime(1999, 3, 30) };
                Movie copy = new Movie(Path.GetDirectoryName(library.Clip(20, library.Movies, "copy", "m.mp4")), "copy") { title = "The Matrix", release = new DateTime(1999, 3, 30) };
                // This folder holds only the 12-minute clip, and it is expected to end up marked
                // [EMPTY] rather than renamed plainly.
                Movie empty = new Movie(Path.GetDirectoryName(library.Clip(12, library.Movies, "trailer", "t.mp4")), "trailer") { title = "Blade Runner", release = new DateTime(1982, 6, 25) };
                matrix.Handle(config);
                copy.Handle(config);
                empty.Handle(config);

                // "The Matrix" is expected to become "Matrix, The", and the second folder with the
                // same name gets [DUPLICATE]. The copy's location is expected to follow it.
                Assert.Equal(new[] { "Blade Runner (1982) [EMPTY]", "Matrix, The (1999)", "Matrix, The (1999) [DUPLICATE]" },
                             Directory.GetDirectories(library.Movies).Select(Path.GetFileName).OrderBy(d => d));
                Assert.Equal(Path.Combine(library.Movies, "Matrix, The (1999) [DUPLICATE]"), copy.location);
                Assert.Equal(new[] { "Matrix, The (1999).mp4", "Matrix, The (1999).nfo" }, Files(matrix.location));
            }
        }

        [Fact]
        public void PartsAndSubtitlesKeepTheirCdNumbers()
        {
            using (Library library = new Library())
            {
                Config config = library.Config(false);
                config.mRenameFiles = true;
                // Both "br.cd1" and "br cd 02" are expected to become CD1 and CD2, with the
                // leading zero dropped. The subtitles with the same cd numbers follow their
                // videos.
                string folder = Path.GetDirectoryName(library.Clip(20, library.Movies, "br", "br.cd1.mp4"));
                library.Clip(20, folder, "br cd 02.mp4");
                File.WriteAllText(Path.Combine(folder, "br.cd1.srt"), "1");
                File.WriteAllText(Path.Combine(folder, "br.cd2.srt"), "2");
                BladeRunner(folder).Handle(config);

                Assert.Equal(new[] { "Blade Runner (1982) CD1.mp4", "Blade Runner (1982) CD1.srt", "Blade Runner (1982) CD2.mp4", "Blade Runner (1982) CD2.srt" }, Files(folder));
            }
        }

        [Fact]
        public void WmcMetadataIsWrittenBesideTheRenamedVideoAndThenLeftAlone()
        {
            using (Library library = new Library())
            {
                Config config = library.Config(false);
                config.mRenameFiles = config.metaWmcMovies = true;
                string folder = Path.GetDirectoryName(library.Clip(20, library.Movies, "br", "br.mp4"));
                BladeRunner(folder).Handle(config);

                string dvdid = Path.Combine(folder, "Blade Runner (1982).dvdid.xml");
                Assert.True(File.Exists(Path.Combine(folder, "Blade Runner (1982).mp4")));
                Assert.Contains("<Name>Blade Runner</Name>", File.ReadAllText(dvdid));
                Assert.Contains("<ID>78</ID>", File.ReadAllText(dvdid));
                // After the file is edited by hand, a second Handle is expected to leave the
                // existing .dvdid.xml untouched.
                File.WriteAllText(dvdid, "edited");
                BladeRunner(folder).Handle(config);
                Assert.Equal("edited", File.ReadAllText(dvdid));
            }
        }

        [Fact]
        public void EpisodesMoveIntoSeasonFoldersWhoseArtworkFollowsOnTheNextPass()
        {
            using (Library library = new Library())
            {
                Config config = library.Config(false);
                config.sSeasonFolders = config.sArtworkFolder = true;
                // "1x02" is the season-by-episode form for season 1, episode 2.
                string folder = Path.GetDirectoryName(library.Clip(20, library.Series, "Wire", "the.wire.1x02.mp4"));
                Serie serie = new Serie(folder, "The Wire");
                Assert.True(serie.GetInfo());
                serie.Handle(config);
                // On the first pass, only the series artwork appears beside the new "Season 1"
                // folder. That season's folder.jpg is expected only after the second pass.
                Assert.Equal(new[] { Path.Combine("Season 1", "the.wire.1x02.mp4"), "fanart.jpg", "folder.jpg" }, Files(folder));

                serie.Handle(config);
                Assert.True(File.Exists(Path.Combine(folder, "Season 1", "folder.jpg")));
                Assert.Equal(Path.Combine(folder, "Season 1", "the.wire.1x02.mp4"), serie.seasons[0].episodes[1].location);
            }
        }

        [Fact]
        public void EpisodeTitlesDropInvalidCharactersAndKeepTheirNumbers()
        {
            using (Library library = new Library())
            {
                Config config = library.Config(false);
                config.sRenameFolders = config.sRenameFiles = config.metaXbmcSeries = true;
                string folder = Path.GetDirectoryName(library.Clip(20, library.Series, "breaking.bad", "bb_s01e02.mp4"));
                Serie serie = new Serie(folder, "breaking.bad");
                Assert.True(serie.GetInfo());
                // NiceTitle splits the name on invalid file-name characters and trims trailing
                // dots. "Cat's in the Bag/Part 1..." therefore becomes "Cat's in the BagPart 1",
                // the apostrophe is kept, and S01E02 stays in the name.
                serie.seasons[0].episodes[1].title = "Cat's in the Bag/Part 1...";
                serie.Handle(config);

                Assert.Equal(new[] { "Breaking Bad - S01E02 - Cat's in the BagPart 1.mp4", "Breaking Bad - S01E02 - Cat's in the BagPart 1.nfo", "tvshow.nfo" }, Files(serie.location));
            }
        }
    }
}
