/*
 * Static registry of music tracks, built lazily from the localized GAME_MUSIC_LIST text asset with
 * one track per line. Each track's place in random play is restored from the music sub-save and
 * saved back to it. Every public method calls EnsureTracks first, so the list is parsed once on
 * first use. After that, SetRandom changes it only in memory until SaveMusicSettings stores the
 * excluded ids. GetUnlockedMusic and GetRandomMusic both return every listed id in list order,
 * each through its own reused array.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class GameMusicSettings
    {
        private static List<MusicTrack> musictracks;

        public class MusicTrack
        {
            public string musicId;
            public string unlockSavefileKey;
            public bool unlockable;
            public bool inRandom;
        }

        private static void EnsureTracks()
        {
            if (musictracks == null)
            {
                musictracks = new List<MusicTrack>();

                TextAsset musiclist = Localization.Get("GAME_MUSIC_LIST");

                // Every line becomes a track, blank lines included; Trim below removes surrounding
                // whitespace such as a carriage return.
                string[] ls = musiclist.text.Split('\n');
                foreach (string l in ls)
                {
                    // Parse list:
                    string[] spl = l.Split(':');
                    // Format is <id of track>:<unlockkey> where unlockkey is optional
                    MusicTrack t = new MusicTrack();
                    // Only the first two colon-separated fields are read. For example, trackA:keyB
                    // gives id trackA, unlock key keyB and unlockable true.
                    t.musicId = spl[0].Trim();
                    // Every track starts in the random pool, and the saved list can only take
                    // tracks out.
                    t.inRandom = true;
                    if (spl.Length > 1)
                    {
                        t.unlockSavefileKey = spl[1].Trim();
                        t.unlockable = true;
                    }
                    else
                    {
                        t.unlockSavefileKey = string.Empty;
                        t.unlockable = false;
                    }
                    musictracks.Add(t);
                }

                // Go over off randoms list and set off randoms
                object rawoffrandoms;
                if (SaveFile.Instance.TryReadObject(SaveFile.MusicSettingsFileId, SaveFile.MusicRandomOffId, out rawoffrandoms))
                {
                    // A missing or non-list entry leaves every track in random play; saved ids
                    // that match no listed track are ignored.
                    List<object> offrandoms = rawoffrandoms as List<object>;
                    if (offrandoms != null)
                    {
                        for (int i = 0, n = musictracks.Count; i < n; i++)
                        {
                            if (offrandoms.Contains(musictracks[i].musicId))
                            {
                                musictracks[i].inRandom = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reused between saves. After WriteObject the sub-save holds this same list, which the
        /// next save clears and refills.
        /// </summary>
        static List<object> offrandoms = new List<object>();

        /// <summary>
        /// Stores the ids currently out of random play and commits the music sub-save right away.
        /// </summary>
        public static void SaveMusicSettings()
        {
            EnsureTracks();

            // Build off randoms list and save
            offrandoms.Clear();
            foreach (MusicTrack t in musictracks)
            {
                if (!t.inRandom)
                {
                    offrandoms.Add(t.musicId);
                }
            }
            SaveFile.Instance.WriteObject(SaveFile.MusicSettingsFileId, SaveFile.MusicRandomOffId, offrandoms);
            SaveFile.Instance.CommitSave(SaveFile.MusicSettingsFileId);
        }

        /// <summary>
        /// Unknown ids report false, the same as a track taken out of random play.
        /// </summary>
        public static bool InRandom(string musicId)
        {
            EnsureTracks();

            for (int i = 0, n = musictracks.Count; i < n; i++)
            {
                if (musictracks[i].musicId == musicId)
                {
                    return musictracks[i].inRandom;
                }
            }
            return false;
        }

        /// <summary>
        /// Changes memory only. An unknown id is ignored, and nothing is stored until
        /// SaveMusicSettings.
        /// </summary>
        public static void SetRandom(string musicId, bool inRandom)
        {
            EnsureTracks();

            for (int i = 0, n = musictracks.Count; i < n; i++)
            {
                if (musictracks[i].musicId == musicId)
                {
                    musictracks[i].inRandom = inRandom;
                    return;
                }
            }
        }

        private static List<string> build = new List<string>();
        private static string[] unlockedtracks = new string[0];
        private static string[] randomtracks = new string[0];

        public static string[] GetUnlockedMusic()
        {
            build.Clear();

            EnsureTracks();

            for (int i = 0, n = musictracks.Count; i < n; i++)
            {
                build.Add(musictracks[i].musicId);
            }

            // The array is reallocated only when the track count differs, so callers get the same
            // array across calls, and later calls overwrite it.
            if (unlockedtracks.Length != build.Count)
            {
                unlockedtracks = new string[build.Count];
            }
            build.CopyTo(unlockedtracks);

            return unlockedtracks;
        }

        /// <summary>
        /// True only for lines that had a field after a colon; unknown ids give false.
        /// </summary>
        public static bool TrackIsUnlockable(string trackid)
        {
            EnsureTracks();

            for (int i = 0, n = musictracks.Count; i < n; i++)
            {
                if (musictracks[i].musicId == trackid)
                {
                    return musictracks[i].unlockable;
                }
            }
            return false;
        }

        /// <summary>
        /// Works like GetUnlockedMusic but has its own cached array, so the two results never share
        /// an array.
        /// </summary>
        public static string[] GetRandomMusic()
        {
            build.Clear();

            EnsureTracks();

            for (int i = 0, n = musictracks.Count; i < n; i++)
            {
                build.Add(musictracks[i].musicId);
            }

            if (randomtracks.Length != build.Count)
            {
                randomtracks = new string[build.Count];
            }
            build.CopyTo(randomtracks);

            return randomtracks;
        }
    }
}
