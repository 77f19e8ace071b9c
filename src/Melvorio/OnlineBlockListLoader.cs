/*
 * Provides one process-wide block list. It is loaded from blocklist.dat in the current filesystem
 * on first access and written back in full on every change. The lazy getter and the reload both
 * lock localLock, so they never build the list at the same time.
 */
namespace Melvorio
{
    public static class OnlineBlockListLoader
    {
        const string BlockListFile = "blocklist.dat";
        static void SaveFile(string file, FileSystem.IFilesystem fs, OnlineBlockList blockList) {
            fs.WriteFileText(file, blockList.Serialize());
        }

        static object localLock = new object();

        static OnlineBlockList localList;
        public static OnlineBlockList LocalBlockList {
            get {
                lock (localLock) {
                    if (localList == null) {
                        var fs = FileSystem.Filesystem.Current;

                        localList = new OnlineBlockList();
                        var p = BlockListFile;
                        if (fs.Exists(p)) {
                            localList.Deserialize(fs.ReadFileText(p));
                        }
                        // The handler captures fs and p when it is created, so saves go to the
                        // filesystem that was current when the list was loaded.
                        localList.OnChange += (list) => SaveFile(p, fs, list);
                    }

                    return localList;
                }
            }
        }

        public static void ReloadBlockListFromFile() {
            lock (localLock) {
                var fs = FileSystem.Filesystem.Current;

                // Replaces the instance. A reference taken earlier from LocalBlockList keeps
                // pointing to the old object, and that object's save handler still writes to the
                // same file.
                localList = new OnlineBlockList();
                var p = BlockListFile;
                if (fs.Exists(p)) {
                    localList.Deserialize(fs.ReadFileText(p));
                }
                localList.OnChange += (list) => SaveFile(p, fs, list);
            }
        }
    }
}
