/*
 * Keeps integer and float statistics in two in-memory dictionaries that are filled from a file at
 * construction and written back whole. Setters only raise a dirty flag. A coroutine checks that
 * flag once per frame and rewrites the file, so several sets in one frame cost one write. The file
 * holds a 16-bit count followed by key and Int32 pairs, then a 16-bit count followed by key and
 * float pairs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using FileSystem;

namespace SlapNetwork.Impl.Photon {
    class FileUserStats : IUserStats {
        IFilesystem fs;
        string filename;
        /// <summary>
        /// Keys are unique per dictionary, and a key that is missing reads as 0.
        /// </summary>
        Dictionary<string, int> ints = new Dictionary<string, int>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        bool upload;

        public FileUserStats(IFilesystem fs, string filename="userstats.dat") {
            this.fs = fs;
            this.filename = filename;
            // The coroutine runs on the SlapnetPhotonRPCs singleton, so that instance must exist
            // first; upload starts false, so its first step writes nothing.
            SlapnetPhotonRPCs.Instance.StartCoroutine(Pusher());
            LoadStats();
        }

        private void LoadStats() {
            ints.Clear();
            floats.Clear();
            var data = fs.ReadFileBytes(filename);
            // A missing or empty file leaves both dictionaries empty, and every stat then reads as
            // 0.
            if (data != null && data.Length > 0) {
                var strm = new FastInStream(data, 0, 0);
                var icount = strm.ReadInt16();
                while (icount-- > 0) {
                    var key = strm.ReadAscii();
                    var val = strm.ReadInt32();
                    ints[key] = val;
                }
                var fcount = strm.ReadInt16();
                while (fcount-- > 0) {
                    var key = strm.ReadAscii();
                    var val = strm.ReadSingle();
                    floats[key] = val;
                }
            }
        }

        /// <summary>
        /// One buffer is reused for every store and cleared each time; 32 is only its starting
        /// capacity.
        /// </summary>
        FastOutStream outStream = new FastOutStream(32);

        private void StoreStats() {
            outStream.Clear();
            var strm = outStream;
            // The counts are written as 16-bit values to match the ReadInt16 calls in LoadStats.
            strm.Write((short)ints.Count);
            foreach (var pair in ints) {
                strm.WriteAscii(pair.Key);
                strm.Write(pair.Value);
            }
            strm.Write((short)floats.Count);
            foreach (var pair in floats) {
                strm.WriteAscii(pair.Key);
                strm.Write(pair.Value);
            }
            fs.WriteFileBytes(filename, strm.ToArray());
        }

        public float GetFloatStat(string key) {
            float val;
            floats.TryGetValue(key, out val);
            return val;
        }

        public int GetIntStat(string key) {
            int val;
            ints.TryGetValue(key, out val);
            return val;
        }

        public void SetFloatStat(string key, float value) {
            floats[key] = value;
            // Nothing is written here; Pusher saves the data on its next frame.
            upload = true;
        }

        public void SetIntStat(string key, int value) {
            ints[key] = value;
            upload = true;
        }

        private IEnumerator Pusher() {
            while (true) {
                if (upload) {
                    // Clearing the flag first means sets made after this store raise it again for
                    // a later write.
                    upload = false;
                    StoreStats();
                }
                yield return null;
            }
        }
    }
}
