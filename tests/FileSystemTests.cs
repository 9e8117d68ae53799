/*
 * Exercises FileSystem's file helpers: move versus rename onto an existing target, a write that
 * must wait out another handle's exclusive lock, metadata detection by file name, and
 * BeautifySize's unit scaling.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Drameza.Helpers;
using Xunit;

namespace Drameza.Tests
{
    public class FileSystemTests
    {
        [Fact]
        public void MoveKeepsAnExistingTargetWhileRenameReplacesIt()
        {
            using (Library library = new Library())
            {
                string a = Path.Combine(library.Movies, "a.srt"), b = Path.Combine(library.Movies, "b.srt");
                File.WriteAllText(a, "a");
                File.WriteAllText(b, "b");
                // FileMove is expected to refuse an existing target and leave "b" unchanged.
                // FileRename is expected to replace the target and remove the source.
                Assert.False(FileSystem.FileMove(a, b));
                Assert.Equal("b", File.ReadAllText(b));
                Assert.True(FileSystem.FileRename(a, b));
                Assert.Equal("a", File.ReadAllText(b));
                Assert.False(File.Exists(a));
            }
        }

        [Fact]
        public async Task WriteWaitsForALockedFileAndKeepsItsLines()
        {
            using (Library library = new Library())
            {
                string log = Path.Combine(library.Movies, "log.txt");
                File.WriteAllText(log, "old" + Environment.NewLine);
                Task<bool> write;
                // FileShare.None blocks every other open. FileWrite starts while the lock is held,
                // and the 1.2 s sleep keeps it held, so the write must retry until this block
                // releases it and then append "new" after "old".
                using (File.Open(log, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    write = Task.Run(() => FileSystem.FileWrite(log, "new"));
                    Thread.Sleep(1200);
                }
                Assert.True(await write);
                Assert.Equal(new[] { "old", "new" }, File.ReadAllLines(log));
            }
        }

        [Fact]
        public void MetadataIsNfoOrDvdIdFilesOnly()
        {
            // The extension check ignores case (".NFO" counts), and ".dvdid.xml" counts while a
            // plain ".xml" does not.
            Assert.True(FileSystem.FileIsMeta("/x/Movie (1999).NFO"));
            Assert.True(FileSystem.FileIsMeta("/x/Movie (1999).dvdid.xml"));
            Assert.False(FileSystem.FileIsMeta("/x/Movie (1999).xml"));
            Assert.False(FileSystem.FileIsMeta("/x/Movie (1999).mkv"));
        }

        [Fact]
        public void SizesScaleByThousandTwentyFourUpToGigabytes()
        {
            // 1023 stays in bytes. 3145728 = 3·1024² gives "3 MB". 2199023255552 = 2048·1024³
            // gives "2048 GB", because no unit above GB is used.
            Assert.Equal("1023 B", FileSystem.BeautifySize(1023));
            Assert.Equal("3 MB", FileSystem.BeautifySize(3145728));
            Assert.Equal("2048 GB", FileSystem.BeautifySize(2199023255552));
        }
    }
}
