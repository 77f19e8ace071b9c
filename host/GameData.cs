// The game's data assets that Unity would load from its Resources folder, built here from the files that the game
// ships under src/Resources: one LocalizationLanguage and its text a file of src/Resources/Languages; and the
// plainest data that the systems load at the start: the shop's item list, the music and the local rankings'
// settings; and the UI sounds and announcer lines that the scene's metadata names, each with a blank clip (no sound
// ships here).
using System;
using System.IO;
using System.Linq;
using Melvorio;
using Melvorio.Online.Impl;
using Melvorio.Unlocks;
using UnityEngine;
using UnityStandIn;

namespace Host
{
    public static class GameData
    {
        public const string GalleryRender = "gallery_render_test", GallerySnapshot = "gallery_snapshot_test", MusicId = "music_test";
        // The track that the versus screen's VersusMusicHandler plays.
        public const string VersusMusicId = "Versus";

        static int soundIds;

        public static MusicMetaData Music { get; private set; }

        public static void Register()
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", "Languages");
            var files = ScriptableObject.CreateInstance<LocalizeFiles>();
            files.languages = Directory.GetFiles(folder, "*.txt").OrderBy(f => f).Select(f =>
            {
                var lang = ScriptableObject.CreateInstance<LocalizationLanguage>();
                lang.name = Path.GetFileNameWithoutExtension(f);
                // Its name on the options screens is its code too, shown by the text of "language_" and the name.
                MenuScene.Set(lang, "_name", lang.name);
                Player.RegisterResource("Languages/" + lang.name, lang);
                return new LocalizeFiles.Language
                {
                    lang = lang, scriptName = lang.name, langFiles = new[] { new TextAsset(File.ReadAllText(f)) }
                };
            }).ToArray();
            Player.RegisterResource("LocalizeFiles", files);

            // Every item sold in the shop, the one place that lists them (the shop stand-in owns none of them): the
            // gallery's render (unlocked from the start) and snapshot, and the jukebox's track (unlocked from the start).
            var shopItems = ScriptableObject.CreateInstance<ShopItemList>();
            MenuScene.Set(shopItems, "_items", new[] { ShopItem(GalleryRender, true), ShopItem(GallerySnapshot, false), ShopItem(MusicId, true) });
            Player.RegisterResource("Unlocks/AllShopItems", shopItems);
            // The music that the music player's bank and the jukebox list: one track, and the versus screen's, their
            // clips blank.
            Music = ScriptableObject.CreateInstance<MusicMetaData>();
            Music.music = Array.ConvertAll(new[] { MusicId, VersusMusicId }, id =>
            {
                var track = ScriptableObject.CreateInstance<GameMusic>();
                track.clip = AudioClip.Create(id, 60 * 44100, 2, 44100, false);
                Player.RegisterResource("Music/" + id, track);
                return new MusicMetaData.MusicItem { id = id, locName = id, originalName = id, resLocation = "Music/" + id };
            });
            // The local rankings' data as the inspector holds it: the match's stage is the one legal stage of a
            // competitive lobby; the rules and scores at their defaults.
            var ranking = ScriptableObject.CreateInstance<LocalRankingSystemData>();
            var rankingData = OnlineRankingSystem.SystemData.Default;
            rankingData.legalStages = new[] { MatchData.Meta.stageMetas[0] };
            MenuScene.Set(ranking, "_data", rankingData);
            Player.RegisterResource("Ranking/LocalRankingData", ranking);
        }

        // A shop item of this name, unlocked by the key of the same name.
        static ShopItem ShopItem(string name, bool defaultUnlock)
        {
            var item = ScriptableObject.CreateInstance<ShopItem>();
            item.name = name;
            MenuScene.Set(item, "_unlockKeys", new[] { name });
            MenuScene.Set(item, "_itemInfo", new ShopItem.Info { name = name, defaultUnlock = defaultUnlock });
            return item;
        }

        // The UI sounds of these ids: a UISoundItem each at UISFX/<id>, its clip blank.
        public static UISoundResItem[] UISounds(params string[] ids)
        {
            return Array.ConvertAll(ids, id =>
            {
                var item = ScriptableObject.CreateInstance<UISoundItem>();
                item.UniqueId = ++soundIds;
                item.clipPath = "UISFX/Clips/" + id;
                Player.RegisterResource(item.clipPath, AudioClip.Create(id, 0, 1, 44100, false));
                Player.RegisterResource("UISFX/" + id, item);
                return new UISoundResItem { id = id, resPath = "UISFX/" + id, NumericId = item.UniqueId };
            });
        }

        // The announcer's lines of these ids: a GameVO each at VoiceOver/<id>, its one clip blank.
        public static VoiceOverItem[] VoiceLines(params string[] ids)
        {
            return Array.ConvertAll(ids, id =>
            {
                var line = ScriptableObject.CreateInstance<GameVO>();
                line.UniqueId = ++soundIds;
                line.volume = 1f;
                line.clipsPath = new[] { "VoiceOver/Clips/" + id };
                line.clips = new AudioClip[1];
                Player.RegisterResource(line.clipsPath[0], AudioClip.Create(id, 0, 1, 44100, false));
                Player.RegisterResource("VoiceOver/" + id, line);
                return new VoiceOverItem { id = id, resPath = "VoiceOver/" + id, NumericId = line.UniqueId };
            });
        }
    }
}
