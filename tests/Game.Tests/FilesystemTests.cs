/*
 * Checks Filesystem against real temporary folders. Restart resets Player, points its data path at
 * a folder and clears Filesystem's private static current field, so the next Filesystem.Current is
 * built again from disk. An instance from Filesystem.Open with true keeps its writes in memory. It
 * puts them into filesystem.dat only when Player.Frame runs or the application quits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using FileSystem;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    public class FilesystemTests
    {
        static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The field is looked up by name; if it is renamed, this is null and every Restart throws
        /// NullReferenceException.
        /// </summary>
        static readonly FieldInfo CurrentField = typeof(Filesystem).GetField("current", BindingFlags.NonPublic | BindingFlags.Static);

        // A restart of the program: Filesystem.Current is built anew on its next use.
        static void Restart(string dataFolder)
        {
            Player.Reset();
            Player.PersistentDataPath = dataFolder;
            CurrentField.SetValue(null, null);
        }

        [Fact]
        public void CurrentWritesToDiskAndRaisesEvents()
        {
            // Other tests' classes hold on to this process's Filesystem.Current: it is put back at the end.
            var processCurrent = Filesystem.Current;
            var processFolder = Player.PersistentDataPath;
            var dir = NewFolder();
            var events = new StringBuilder();
            Action<EventType> listen = ev => events.Append(ev).Append(' ');
            try
            {
                Restart(dir);
                Filesystem.OnFilesystemEvent += listen;
                // The first file is written without a leading slash and read back below with one,
                // so both path forms must name the same file.
                Filesystem.Current.WriteFileText("replays/a.replay", "one");
                Filesystem.Current.WriteFileBytes("/replays/b.txt", new byte[] { 1 });
                Filesystem.OnFilesystemEvent -= listen;
                Assert.Equal("WriteStart WriteEnd WriteStart WriteEnd ", events.ToString());
                // WriteBegin and WriteStart must be one enum value, so either name means the start
                // of a write.
                Assert.Equal(EventType.WriteBegin, EventType.WriteStart);

                // With Current dropped, the text below can only come from the folder on disk.
                Restart(dir);
                Assert.Equal("one", Filesystem.Current.ReadFileText("/replays/a.replay"));
                // Of a.replay and b.txt, the filter must keep only a.replay; EndsWith lets the
                // entry carry a folder prefix.
                var replays = Filesystem.FilterFilenames(Filesystem.Current.GetFilesInFolder("replays"), "*.replay");
                Assert.Single(replays);
                Assert.EndsWith("a.replay", replays[0]);
            }
            finally
            {
                Filesystem.OnFilesystemEvent -= listen;
                Player.PersistentDataPath = processFolder;
                CurrentField.SetValue(null, processCurrent);
            }
        }

        [Fact]
        public void VirtualContainerIsWrittenByThePumpAndReadAfterRestart()
        {
            Player.Reset();
            var dir = NewFolder();
            var fs = Filesystem.Open(dir, true);
            fs.WriteFileText("/saves/save.json", "{\"saves\":[]}");
            Assert.False(File.Exists(Path.Combine(dir, "filesystem.dat")));

            Player.Frame();
            Assert.Equal(1, File.ReadAllBytes(Path.Combine(dir, "filesystem.dat"))[0] & 1); // LZMA-compressed

            // A reset and a new Open model a restart, so the text must come back from
            // filesystem.dat.
            Player.Reset();
            var restarted = Filesystem.Open(dir, true);
            Assert.Equal("{\"saves\":[]}", restarted.ReadFileText("/saves/save.json"));
            Assert.False(restarted.Exists("/saves/other.json"));
        }

        [Fact]
        public void ChangeInTheLastFrameIsWrittenOnQuit()
        {
            Player.Reset();
            var dir = NewFolder();
            Filesystem.Open(dir, true).WriteFileText("last.txt", "x");
            // No frame runs between the write and Quit, so only quitting can have saved the
            // container.
            UnityEngine.Application.Quit();

            Player.Reset();
            Assert.Equal("x", Filesystem.Open(dir, true).ReadFileText("last.txt"));
        }

        [Fact]
        public void MissingFileOnDiskThrows()
        {
            var fs = Filesystem.Open(NewFolder(), false);
            Assert.False(fs.Exists("none.json"));
            // A missing file gives false from Exists and FileNotFoundException from a read, not
            // empty data.
            Assert.Throws<FileNotFoundException>(() => fs.ReadFileBytes("none.json"));
        }
    }
}
