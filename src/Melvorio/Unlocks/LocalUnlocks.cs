/*
 * Stores unlocked keys with optional string values in a file through IFilesystem, as an Int32
 * count followed by key/value string pairs. Default lazily creates one instance over
 * progression.dat under a lock. The constructor loads the file, and each Unlock call updates the
 * in-memory dictionary and then rewrites the whole file. Single-key Unlock calls also record the
 * key in the static JustUnlockedList, which this code only ever adds to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FileSystem;

namespace Melvorio.Unlocks {
    public class LocalUnlocks {
        public static Dictionary<string, string> JustUnlockedList = new Dictionary<string, string>();

        private static object localLock = new object();
        public struct Value
        {
            public string key;
            public string value;

            public Value(string key, string value = null)
            {
                this.key = key;
                this.value = value;
            }
        }


        private static LocalUnlocks defSys;

        public static LocalUnlocks Default {
            get {
                // Only the creation of the default instance is locked; later reads and writes on
                // it are not.
                lock (localLock) {
                    if (defSys == null) {
                        defSys = new LocalUnlocks(Filesystem.Current, "progression.dat");
                    }
                    return defSys;
                }
            }
        }


        private Dictionary<string, string> unlocks = new Dictionary<string, string>();

        private IFilesystem fs;
        private string filename;

        public LocalUnlocks(IFilesystem fs, string filename) {
            this.fs = fs;
            this.filename = filename;
            Load();
        }

        public bool IsUnlocked(string key) {
            return unlocks.ContainsKey(key);
        }

        public string GetUnlockValue(string key)
        {
            string value;
            unlocks.TryGetValue(key, out value);
            return value;
        }

        public void Unlock(string key, string value = null) {
            // Null, empty or whitespace-only values are stored as empty, since BinaryWriter.Write
            // throws on a null string. For example, Unlock("a", "  ") saves "" for a.
            if (string.IsNullOrWhiteSpace(value)) {
                value = string.Empty;
            }
            unlocks[key] = value;
            JustUnlockedList[key] = value;
            Save();
        }

        /// <summary>
        /// This batch form turns only null into empty and keeps whitespace values as given. It
        /// saves once for all values and does not add to JustUnlockedList.
        /// </summary>
        public void Unlock(List<Value> values) {
            foreach (Value val in values) {
                unlocks[val.key] = val.value ?? string.Empty;
            }
            Save();
        }

        private static Dictionary<string, string> ReadUnlocks(string file, IFilesystem fs) {
            // A missing file means nothing is unlocked yet.
            if (!fs.Exists(file)) {
                return new Dictionary<string, string>();
            }

            using (var memStream = new MemoryStream(fs.ReadFileBytes(file))) {
                using (var reader = new BinaryReader(memStream)) {
                    int count = reader.ReadInt32();
                    // The stored count sizes the dictionary up front; when keys repeat, the last
                    // value is kept.
                    var unlocks = new Dictionary<string, string>(count);
                    for (int i = 0; i < count; ++i) {
                        var key = reader.ReadString();
                        var value = reader.ReadString();
                        unlocks[key] = value;
                    }
                    return unlocks;
                }
            }
        }

        private static byte[] ToBytes(Dictionary<string, string> unlocks)
        {
            using (var memStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memStream))
                {
                    writer.Write(unlocks.Count);
                    foreach (var kv in unlocks) {
                        writer.Write(kv.Key);
                        writer.Write(kv.Value);
                    }
                    return memStream.ToArray();
                }
            }
        }

        private static void WriteUnlocks(string file, IFilesystem fs, Dictionary<string, string> unlocks) {
            fs.WriteFileBytes(file, ToBytes(unlocks));
        }

        private void Load() {
            // Replaces the whole dictionary with the file's content.
            unlocks = ReadUnlocks(filename, fs);
        }

        private void Save() {
            WriteUnlocks(filename, fs, unlocks);
        }

        public void ReloadUnlocksFromFile() {
            Load();
        }
    }
}
