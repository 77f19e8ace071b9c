/*
 * Tests for the save file, options, achievements, arcade records, unlocks and localization, each
 * run against real files in a temporary folder. Fresh gives every test its own data path and
 * removes the files it will check. Tests register the named resources the code looks up, such as
 * the language files or the achievements asset, before they reload the system under test. Restart
 * runs the host's start-up and a few frames, as a new process would. Several tests read the
 * written files directly, so they pin the exact JSON text or the binary layout, not just values
 * that survive a round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FileSystem;
using Melvorio;
using Melvorio.Unlocks;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    // Save files, options, unlocks and localization over Filesystem.Current. That filesystem is made once per
    // process, so each test first removes the files it checks.
    public class SystemsTests
    {
        /// <summary>
        /// Returns the new folder so callers can run Restart or Filesystem.Open on the same data
        /// path.
        /// </summary>
        static string Fresh(params string[] files)
        {
            Player.Reset();
            var dir = Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Player.PersistentDataPath = dir;
            foreach (string f in files)
            {
                if (Filesystem.Current.Exists(f))
                {
                    Filesystem.Current.Delete(f);
                }
            }
            return dir;
        }

        // What the game ships (src/Resources/Languages/eng.txt), registered as the host has to; "tst" is test data.
        static void RegisterLanguages()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up the parent folders from the test output until the one holding the shipped
            // English file is found.
            while (!File.Exists(Path.Combine(dir, "src/Resources/Languages/eng.txt")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            var files = ScriptableObject.CreateInstance<LocalizeFiles>();
            // This order is the order GetAvaiableLangs reports: eng, then tst.
            files.languages = new[]
            {
                Language("eng", File.ReadAllText(Path.Combine(dir, "src/Resources/Languages/eng.txt"))),
                Language("tst", "menu_confirm: Confirm (tst)\nstat_kos: KOs|(tst)\n"),
            };
            Player.RegisterResource("LocalizeFiles", files);
        }

        static LocalizeFiles.Language Language(string code, string text)
        {
            var lang = ScriptableObject.CreateInstance<LocalizationLanguage>();
            lang.name = code;
            // The code is both the asset's name and part of its resource path, Languages/ plus
            // code.
            Player.RegisterResource("Languages/" + code, lang);
            return new LocalizeFiles.Language { lang = lang, scriptName = code, langFiles = new[] { new TextAsset(text) } };
        }

        [Fact]
        public void SaveFileWritesSeveralSubFilesAndReadsThemBack()
        {
            Fresh("save.json", "music.json", "gallery.json", "tags.json");
            var save = SaveFile.Instance;
            save.ReloadSavesFromFile();
            // The three-argument WriteObject puts a value in the named sub-file, and the
            // two-argument form puts it in save.json itself. The assert below shows save.json
            // lists the sub-files in the order they were first written, next to its own top-level
            // values.
            save.WriteObject("music", "musicoff", new List<object> { "menu" });
            save.WriteObject("gallery", "read", new List<object> { "g1", "g2" });
            save.WriteObject("gallery", "seen", true);
            save.WriteObject("lastversion", 2010);
            save.CommitAllSaves();

            // Reloading before the asserts makes them check what was written to disk rather than
            // what is held in memory.
            save.ReloadSavesFromFile();
            Assert.Equal("{\"saves\":[\"music\",\"gallery\"],\"lastversion\":2010}", Filesystem.Current.ReadFileText("save.json"));
            Assert.True(save.TryReadObject("music", "musicoff", out object off));
            Assert.Equal(new List<object> { "menu" }, off);
            Assert.True(save.TryReadObject("gallery", "read", out object read));
            Assert.Equal(new List<object> { "g1", "g2" }, read);
            Assert.True(save.TryReadObject("gallery", "seen", out object seen) && (bool)seen);
            // tags was never written, so it is not listed in save.json and reading from it fails.
            Assert.False(save.TryReadObject("tags", "nametags", out _));
        }

        [Fact]
        public void SaveFileKeepsDataWithoutSubFilesAndListsAMissingSubFileOnce()
        {
            Fresh("save.json", "tags.json");
            // A save.json without a saves list still loads its top-level values.
            Filesystem.Current.WriteFileText("save.json", "{\"lastversion\":2010}");
            SaveFile.Instance.ReloadSavesFromFile();
            Assert.True(SaveFile.Instance.TryReadObject("lastversion", out object v) && Convert.ToInt32(v) == 2010);

            Filesystem.Current.WriteFileText("save.json", "{\"saves\":[\"tags\"]}");
            SaveFile.Instance.ReloadSavesFromFile();
            // tags is listed but has no file yet. Here WriteObject alone writes tags.json, with no
            // commit, and leaves the saves list with tags only once.
            SaveFile.Instance.WriteObject("tags", "nametags", new List<object> { "ANN" });
            Assert.Equal("{\"saves\":[\"tags\"]}", Filesystem.Current.ReadFileText("save.json"));
            Assert.Equal("{\"nametags\":[\"ANN\"]}", Filesystem.Current.ReadFileText("tags.json"));
        }

        [Fact]
        public void OptionsRoundTripThroughOptsDat()
        {
            Fresh("opts.dat");
            RegisterLanguages();
            // With no opts.dat the options load their defaults, and the language defaults to eng.
            OptionsSystem.ForceOptionsReload();
            var opts = OptionsSystem.Instance;
            Assert.Equal("eng", opts.Language.Language);
            opts.Sound.MusicVolume = 0.25f;
            opts.Sound.AnnouncerVolume = 0.5f;
            opts.Profile.SpriteId = 3;
            opts.Online.RestrictPlatform = true;
            opts.Language.Language = "tst";
            opts.Flush();

            // Reset, re-registering and a forced reload stand for a new run, so the values below
            // come from the opts.dat that Flush wrote.
            Player.Reset();
            RegisterLanguages();
            OptionsSystem.ForceOptionsReload();
            opts = OptionsSystem.Instance;
            Assert.Equal(0.25f, opts.Sound.MusicVolume);
            // Loading also applies the sound values to GameSound. MasterVolume was never set and
            // stays at its default of 1, and a fresh load reports no changes.
            Assert.Equal(0.5f, GameSound.Instance.AnnouncerVolume);
            Assert.Equal(1f, opts.Sound.MasterVolume);
            Assert.Equal(3, opts.Profile.SpriteId);
            Assert.True(opts.Online.RestrictPlatform);
            Assert.Equal("tst", opts.Language.Language);
            Assert.False(opts.HasChanges);
        }

        // The program started afresh, as a new process starts it: no options loaded yet.
        static void Restart(string dir)
        {
            Player.Reset();
            Player.PersistentDataPath = dir;
            // Instance is cleared through reflection so Start must create new options; NotSame
            // below checks that it did.
            typeof(OptionsSystem).GetProperty("Instance").SetValue(null, null);
            Host.Program.Start();
            // The frames give the start-up objects time to load the options and localize the
            // loading text before the caller asserts.
            for (int i = 0; i < 3; i++)
            {
                Player.Frame();
            }
        }

        // The start's OptionsLoader loads the options, then localizes the loading texts; a change that the options
        // write shows the saving icon while the file is written, and reads back when the program starts again.
        [Fact]
        public void TheStartLoadsTheOptionsAndAWrittenChangeReadsBackAfterARestart()
        {
            string dir = Fresh("opts.dat");
            Restart(dir);
            var opts = OptionsSystem.Instance;
            Assert.NotNull(opts);
            Assert.Equal(Localization.loading, GameObject.Find("MenuBG").GetComponentInChildren<TMPro.TMP_Text>().text);
            opts.Sound.MusicVolume = 0.25f;
            opts.Flush();
            // The icon turns on in the frame after Flush and shows the localized saving text;
            // within 30 more frames it is off again.
            GameObject icon = GameObject.Find("SavingPopup").transform.Find("IconRoot").gameObject;
            Player.Frame();
            Assert.True(icon.activeSelf);
            Assert.Equal(Localization.save_saving, icon.GetComponentInChildren<TMPro.TMP_Text>().text);
            for (int i = 0; i < 30; i++)
            {
                Player.Frame();
            }
            Assert.False(icon.activeSelf);

            Restart(dir);
            Assert.NotSame(opts, OptionsSystem.Instance);
            Assert.Equal(0.25f, OptionsSystem.Instance.Sound.MusicVolume);
            // After the restart the loaded music volume has also reached GameSound.
            Assert.Equal(0.25f, GameSound.Instance.MusicVolume);
        }

        [Fact]
        public void OlderOptionsFileKeepsDefaultsForWhatItLacks()
        {
            Fresh("opts.dat");
            RegisterLanguages();
            // The hand-built opts.dat holds a leading 3u, a variable-length count of 2, a snd
            // section with three floats and a lang section holding false. Sections absent from the
            // file, such as the profile, keep their defaults. SoundVolume reads 0.5 but
            // AnnouncerVolume stays at 1, so three floats cover fewer sound fields than the
            // current writer stores. The false under lang leaves the language at eng.
            var file = new FastOutStream(32);
            file.Write(3u);
            file.WriteVariableUInt32(2);
            file.WriteAscii("snd");
            file.Write(0.5f);
            file.Write(0.5f);
            file.Write(0.5f);
            file.WriteAscii("lang");
            file.Write(false);
            Filesystem.Current.WriteFileBytes("opts.dat", file.ToArray());

            OptionsSystem.ForceOptionsReload();
            var opts = OptionsSystem.Instance;
            Assert.Equal(0.5f, opts.Sound.SoundVolume);
            Assert.Equal(1f, opts.Sound.AnnouncerVolume);
            Assert.Equal("eng", opts.Language.Language);
            Assert.Equal(0, opts.Profile.SpriteId);
        }

        // The "Achievements" asset as the inspector sets it: Steam as platform (not running here), one counted goal.
        static void RegisterAchievements()
        {
            var asset = ScriptableObject.CreateInstance<AchievementTracking>();
            var fields = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(AchievementTracking).GetField("achSteam", fields).SetValue(asset, ScriptableObject.CreateInstance<AchievementDataSteam>());
            typeof(AchievementTracking).GetField("localMatchesAchievements", fields).SetValue(asset,
                new[] { new AchievementTracking.CountAchievement { id = "local_3", count = 3 } });
            Player.RegisterResource("Achievements", asset);
        }

        // The minute played is counted by the start's PlaytimeCounter.
        [Fact]
        public void AchievementCountersReachTheirGoalAndStayAfterReload()
        {
            Restart(Fresh("achieve.dat"));
            RegisterAchievements();
            AchievementTracking.ReloadAchievementProgressFromFile();
            // 61 * 60 = 3660 frames; the saved minutesPlayed of 1 shows this counts one whole
            // minute but not two.
            for (int i = 0; i < 61 * 60; i++)
            {
                Player.Frame();
            }
            for (int i = 0; i < 3; i++)
            {
                AchievementTracking.AddLocalMatchPlayed();
            }
            AchievementTracking.ClearArcade(4);
            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.arcadeNoDeath);
            // The asserts parse achieve.dat directly with TrackingData.FromSave, so they check
            // what CommitAchievements wrote, not what the reloaded tracker holds.
            AchievementTracking.CommitAchievements();

            Player.Reset();
            RegisterAchievements();
            AchievementTracking.ReloadAchievementProgressFromFile();
            var saved = new AchievementTracking.TrackingData();
            saved.FromSave(Filesystem.Current.ReadFileBytes("achieve.dat"));
            Assert.Equal((3, 1), (saved.localMatchesPlayed, saved.minutesPlayed));
            Assert.True(saved.IsArcadeCharacterCompleted(4) && !saved.IsArcadeCharacterCompleted(5));
            Assert.True(saved.GetOneShot(AchievementTracking.OneShotAchievements.arcadeNoDeath));
            Assert.False(saved.GetOneShot(AchievementTracking.OneShotAchievements.arcadeHighestDifficulty));
        }

        [Fact]
        public void ArcadeRecordIsKeptOnlyWhenBetter()
        {
            Fresh("arcaderecords.dat");
            var records = ArcadeRecords.Instance;
            records.ReloadRecordsFromFile();
            // Traced outcomes: (2,1,300) is kept when no record exists. (2,1,320) is refused as
            // slower at the same difficulty and continues. (1,0,100) is refused for its lower
            // difficulty, even with fewer continues and a faster time. (2,0,400) replaces the
            // record because fewer continues outweigh the slower time.
            Assert.True(records.SubmitRecord(7, ArcadeRecords.CreateRecord(2, 1, 300f, null)));
            Assert.False(records.SubmitRecord(7, ArcadeRecords.CreateRecord(2, 1, 320f, null)));
            Assert.False(records.SubmitRecord(7, ArcadeRecords.CreateRecord(1, 0, 100f, null)));
            Assert.True(records.SubmitRecord(7, ArcadeRecords.CreateRecord(2, 0, 400f, null)));
            records.SaveRecords();
            // (3,5,900) is accepted but never saved, so the reload below brings back the saved
            // (2,0,400); SubmitRecord changes only memory until SaveRecords.
            Assert.True(records.SubmitRecord(7, ArcadeRecords.CreateRecord(3, 5, 900f, null)));

            records.ReloadRecordsFromFile();
            Assert.True(records.TryGetRecord(7, out ArcadeRecords.Record kept));
            Assert.Equal((2, 0, 400f), (kept.difficulty, kept.continues, kept.seconds));
            Assert.False(records.TryGetRecord(8, out _));
        }

        [Fact]
        public void UnlocksPersistAndTheShopOwnsNothing()
        {
            string dir = Fresh();
            Host.GameData.Register();
            IShop shop = Shop.Current;
            Exception refused = null;
            // The shop refuses to buy, and the refusal reaches the error callback of Then.
            shop.BuyItem(ScriptableObject.CreateInstance<ShopItem>()).Then(() => { }, e => refused = e);
            Assert.NotNull(refused);

            // Separate LocalUnlocks instances open the same folder and progression.dat, so the
            // unlock made through one is seen by a newly built UnlocksSystem only because it was
            // written to the file.
            var unlocks = new UnlocksSystem(shop, new LocalUnlocks(Filesystem.Open(dir, false), "progression.dat"));
            Assert.False(unlocks.IsUnlocked("arcade_clear_a"));
            new LocalUnlocks(Filesystem.Open(dir, false), "progression.dat").Unlock("arcade_clear_a");

            var restarted = new UnlocksSystem(shop, new LocalUnlocks(Filesystem.Open(dir, false), "progression.dat"));
            Assert.True(restarted.IsUnlocked("arcade_clear_a"));
            Assert.False(restarted.IsUnlocked("dlc_character_b"));
        }

        [Fact]
        public void LanguageSwitchChangesTheTextOfAKey()
        {
            Fresh("opts.dat");
            RegisterLanguages();
            OptionsSystem.ForceOptionsReload();
            // Before the switch each key resolves to its own name.
            Assert.Equal(new[] { "eng", "tst" }, Localization.GetAvaiableLangs());
            Assert.Equal("menu_confirm", Localization.menu_confirm);
            Assert.Equal("stat_kos", Localization.stat_kos);

            OptionsSystem.Instance.Language.Language = "tst";
            Assert.Equal("Confirm (tst)", Localization.menu_confirm);
            Assert.Equal("KOs\n(tst)", Localization.stat_kos);
            // An index from GetTextIndex returns the same text as the property. A key that is
            // absent from tst's file gives an empty string, and an unknown key gives index -1.
            Assert.Equal(Localization.stat_kos, Localization.GetText(Localization.GetTextIndex("stat_kos")));
            Assert.Equal(string.Empty, Localization.GetText("menu_cancel"));
            Assert.Equal(-1, Localization.GetTextIndex("no_such_key"));
        }
    }
}
