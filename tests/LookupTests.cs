/*
 * Checks metadata lookup for Movie and Serie. Each test makes a throwaway Library inside a using
 * block, builds an entry from a location and a title, calls GetInfo, and then asserts on the
 * fields that call filled. The cases cover a plain folder title, an id tag in the title, an
 * unmatched title with a repeat call, entries without a date, and a series title that still
 * carries its episode marker.
 */
using System;
using System.Linq;
using Drameza.Classes;
using Xunit;

namespace Drameza.Tests
{
    public class LookupTests
    {
        [Fact]
        public void FolderTitleFindsTheMovieAndItsDetails()
        {
            using (Library library = new Library())
            {
                // The location is the folder that holds the clip, and the title is that folder's
                // name with its dots. A match fills every field asserted below, including the
                // rating, which is compared to three decimal places.
                Movie movie = new Movie(System.IO.Path.GetDirectoryName(library.Clip(20, library.Movies, "The.Matrix.1999", "m.mp4")), "The.Matrix.1999");
                Assert.True(movie.GetInfo());
                Assert.Equal(603, movie.id);
                Assert.Equal("The Matrix", movie.title);
                Assert.Equal(new DateTime(1999, 3, 30), movie.release);
                Assert.Equal(8.2, movie.rating, 3);
                Assert.Equal("The Matrix Collection", movie.set);
                Assert.Equal(new[] { "Action", "Science Fiction" }, movie.genres);
                Assert.Equal("http://d3gtl9l2a4fn1j.cloudfront.net/t/p/original/matrix-poster.jpg", movie.poster);
            }
        }

        [Fact]
        public void IdTagInAFolderTitlePicksThatIdAndAnUnknownIdFindsNothing()
        {
            using (Library library = new Library())
            {
                // The text says Matrix, but the [id78] tag yields Blade Runner, so the tag takes
                // precedence over the words in the title.
                Movie tagged = new Movie(System.IO.Directory.CreateDirectory(System.IO.Path.Combine(library.Movies, "Matrix [id78]")).FullName, "Matrix [id78]");
                Assert.True(tagged.GetInfo());
                Assert.Equal("Blade Runner", tagged.title);

                // Id 1 is unknown, so GetInfo gives false even though the location is a real
                // folder.
                Movie unknown = new Movie(library.Movies, "Anything [id1]");
                Assert.False(unknown.GetInfo());
            }
        }

        [Fact]
        public void UnmatchedTitleGivesFalseAndWaitsADay()
        {
            using (Library library = new Library())
            {
                Movie movie = new Movie(library.Clip(20, library.Movies, "home.video.mp4"), "home.video");
                Assert.False(movie.GetInfo());
                // A failed lookup still stamps lastCheck with the current time.
                Assert.True(movie.lastCheck > DateTime.Now.AddMinutes(-1));
                movie.title = "The Matrix";
                // The title now names a film that matched in the first test, yet the call right
                // after still fails, so a recent lastCheck blocks an immediate retry.
                Assert.False(movie.GetInfo());
            }
        }

        [Fact]
        public void MovieAndSerieWithoutADateAreStillReadWhole()
        {
            using (Library library = new Library())
            {
                Movie movie = new Movie(library.Clip(20, library.Movies, "the.lost.reel.mp4"), "the.lost.reel");
                Assert.True(movie.GetInfo());
                // A missing date is left as the DateTime default instead of making the lookup
                // fail.
                Assert.Equal(new DateTime(), movie.release);
                Assert.Equal(new[] { "Drama" }, movie.genres);

                Serie serie = new Serie(library.Clip(20, library.Series, "night.shift.s01e01.mp4"), "night.shift");
                Assert.True(serie.GetInfo());
                Assert.Equal(new DateTime(), serie.first_aired);
                // Even without a first_aired date, the seasons and episodes are still filled in,
                // down to the episode title.
                Assert.Equal("Pilot", serie.seasons.Single().episodes.Single().title);
            }
        }

        [Fact]
        public void SerieGetsItsSeasonsEpisodesAndPosters()
        {
            using (Library library = new Library())
            {
                // The title keeps its s01e01 marker, and the lookup still finds id 79126.
                Serie serie = new Serie(library.Clip(20, library.Series, "the.wire.s01e01.mp4"), "the.wire.s01e01");
                Assert.True(serie.GetInfo());
                Assert.Equal(79126, serie.id);
                Assert.Equal(new DateTime(2002, 6, 2), serie.first_aired);
                Assert.Equal(new[] { "Crime", "Drama" }, serie.genres);
                Assert.Equal(new[] { 1, 2 }, serie.seasons.Select(s => s.season));
                Assert.Equal("http://thetvdb.com/banners/seasons/79126-1.jpg", serie.seasons[0].poster);
                Assert.Equal(new[] { "The Target", "The Detail" }, serie.seasons[0].episodes.Select(e => e.title));
                // An episode with no thumbnail gets an empty string, not null.
                Assert.Equal(string.Empty, serie.seasons[1].episodes[0].thumb);
                // A search with no match returns null rather than an empty result.
                Assert.Null(new Drameza.Api.Apis.Thetvdb().SearchByTitle("no such show"));
            }
        }
    }
}
