/*
 * Keeps the best arcade clear for each character, keyed by the character's achievement index, in a
 * lazily created singleton that loads arcaderecords.dat on first access. SubmitRecord compares a
 * new clear with the stored one, and SaveRecords writes the whole table through the current
 * Filesystem. ToFile and FromFile define the binary layout, so the two must stay in step.
 */
using System.Collections.Generic;
using FileSystem;
using UnityEngine;

namespace Melvorio
{
    public class ArcadeRecords
    {

        /// <summary>
        /// The character reference is not written to the stream, so records read back from the file
        /// leave it unset.
        /// </summary>
        public struct Record
        {
            public int difficulty;
            public int continues;
            public float seconds;

            public System.DateTime setUTC;

            public CharacterMetaData character;

            public void WriteToStream(FastOutStream str)
            {
                str.Write(difficulty);
                str.Write(continues);
                str.Write(seconds);
                str.Write(setUTC.ToBinary());
            }

            public static Record FromStream(FastInStream str)
            {
                return new Record()
                {
                    difficulty = str.ReadInt32(),
                    continues = str.ReadInt32(),
                    seconds = str.ReadSingle(),
                    setUTC = System.DateTime.FromBinary(str.ReadInt64())
                };
            }
        }

        /* character->(diff,cont,seconds)*/
        Dictionary<int, Record> bestRecords = new Dictionary<int, Record>();

        public Record lastRecord;

        const string FilePath = "arcaderecords.dat";
        static ArcadeRecords _inst;

        static ArcadeRecords()
        {

        }

        public static Record CreateRecord(int diff, int cont, float sec, CharacterMetaData character)
        {
            return new Record()
            {
                difficulty = diff,
                continues = cont,
                seconds = sec,
                character = character,
                setUTC = System.DateTime.UtcNow
            };
        }

        /// <summary>
        /// Ranks by higher difficulty, then fewer continues, then fewer seconds, and returns true
        /// only when the table changed; an exact tie keeps the old record. For example, a stored
        /// (2, 1, 300) is replaced by (2, 0, 500) but not by (1, 0, 100).
        /// </summary>
        public bool SubmitRecord(int characterAchievementIndex, Record r)
        {
            Record cur;
            if (bestRecords.TryGetValue(characterAchievementIndex, out cur))
            {
                if (r.difficulty > cur.difficulty || 
                    (r.difficulty == cur.difficulty && r.continues < cur.continues) || 
                    (r.difficulty == cur.difficulty && r.continues == cur.continues && r.seconds < cur.seconds))
                {
                    bestRecords[characterAchievementIndex] = r;
                    return true;
                }
                return false;
            }
            else
            {
                bestRecords[characterAchievementIndex] = r;
                return true;
            }
        }

        public bool TryGetRecord(int characterAchievementIndex, out Record r)
        {
            return bestRecords.TryGetValue(characterAchievementIndex, out r);
        }

        /// <summary>
        /// Layout: a leading int 0, the entry count, then for each entry the key followed by
        /// difficulty, continues, seconds and setUTC as a binary long.
        /// </summary>
        byte[] ToFile()
        {
            var str = new FastOutStream(32);
            str.Write(0);

            str.Write(bestRecords.Count);
            foreach (var kvp in bestRecords)
            {
                str.Write(kvp.Key);
                kvp.Value.WriteToStream(str);
            }

            return str.ToArray();
        }

        /// <summary>
        /// Reads the layout that ToFile writes, reading past the leading int, and replaces the
        /// whole table.
        /// </summary>
        void FromFile(byte[] file)
        {
            var str = new FastInStream(file, 0, file.Length);
             
            bestRecords.Clear();

            int vMaj = str.ReadInt32();

            int recordsMax = str.ReadInt32();
            for (int i = 0; i < recordsMax; ++i)
            {
                int achInd = str.ReadInt32();
                var record = Record.FromStream(str);
                bestRecords[achInd] = record;
            }
        }

        /// <summary>
        /// Write failures are logged rather than thrown, so the caller's flow continues.
        /// </summary>
        public void SaveRecords()
        {
            var fs = Filesystem.Current;

            var file = ToFile();
            // Save to fs
            try
            {
                fs.WriteFileBytes(FilePath, file);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// A missing file only logs a warning and leaves the table as it was, which is empty on
        /// both call paths.
        /// </summary>
        void LoadRecords()
        {
            var fs = Filesystem.Current;
            if (fs.Exists(FilePath))
            {
                byte[] file = fs.ReadFileBytes(FilePath);
                FromFile(file);
            }
            else
            {
                Debug.LogWarning($"{FilePath} did not exist");
            }
        }

        public void ReloadRecordsFromFile()
        {
            lastRecord = default(Record);
            bestRecords.Clear();

            LoadRecords();
        }

        /// <summary>
        /// The first access creates the instance and loads the file.
        /// </summary>
        public static ArcadeRecords Instance
        {
            get
            {
                if (_inst == null)
                {
                    _inst = new ArcadeRecords();
                    _inst.LoadRecords();
                }

                return _inst;
            }
        }
    }
}
