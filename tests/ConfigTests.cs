/*
 * Checks Config's round trip through Save and Load, and DirectoryRefresh's per-root counts and
 * size. Each test runs inside a fresh Library, whose constructor deletes Config.xml and
 * Collection.bee beside the executable.
 */
using System.IO;
using System.Linq;
using Drameza.Classes;
using Drameza.Helpers;
using Xunit;

namespace Drameza.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SaveThenLoadGivesRootsAndFlagsAndNoFileGivesNull()
        {
            using (Library library = new Library())
            {
                // Library has just deleted Config.xml, so Load is expected to give null before the
                // first Save.
                Assert.Null(Config.Load());
                // Config(false) sets every bool field except toSave to false. So after the reload,
                // only sSeasonFolders should be true, and mRenameFolders stays false.
                Config config = library.Config(false);
                config.sSeasonFolders = true;
                config.skin = "Skins/LightBlue.xaml";
                Config.Save(config);

                Config loaded = Config.Load();
                Assert.Equal(library.Movies, loaded.mFileNames.Single().Name);
                Assert.Equal("serie", loaded.sFileNames.Single().Type);
                Assert.True(loaded.sSeasonFolders);
                Assert.False(loaded.mRenameFolders);
                Assert.Equal("Skins/LightBlue.xaml", loaded.skin);
            }
        }

        [Fact]
        public void DirectoryRefreshCountsCatalogueEntriesWithAnIdUnderEachRoot()
        {
            using (Library library = new Library())
            {
                Collection collection = new Collection();
                // Only "A" carries an id and lies under the movie root, so the movie root is
                // expected to count 1. "b" has no id set, and "c" and "d" lie under the series
                // root.
                collection.movies.Add(new Movie(library.Clip(20, library.Movies, "A", "a.mp4"), "A") { id = 1 });
                collection.movies.Add(new Movie(library.Clip(20, library.Movies, "b.mp4"), "b"));
                collection.movies.Add(new Movie(library.Clip(20, library.Series, "c.mp4"), "c") { id = 3 });
                collection.series.Add(new Serie(library.Clip(20, library.Series, "d.mp4"), "d") { id = 4 });
                Storage.SerializeCollection(collection);

                // DirectoryRefresh is expected to count from the Collection.bee that was just
                // serialized, not from a scan of the folders alone.
                Config config = Config.DirectoryRefresh(library.Config(false));
                Assert.Equal(1, config.mFileNames[0].Count);
                Assert.Equal(1, config.sFileNames[0].Count);
                Assert.Equal("30 KB", config.mFileNames[0].Size);
            }
        }
    }
}
