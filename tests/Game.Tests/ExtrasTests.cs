using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FileSystem;
using Melvorio;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    // The extras and options screens of the menu scene, as the program starts it, driven by the keyboard.
    public class ExtrasTests
    {
        static MenuSystem sys;

        // The program's start in a fresh data folder, run to the main menu.
        static void Start()
        {
            Fresh();
            Host.Program.Start();
            sys = MenuKeys.PassTheStart(Press, Player.Frame);
        }

        // No keys held, no controllers, the arrow keys, the player's default quality. The files are made once a
        // process: the options that other tests wrote go first, and none are loaded yet, nor the language list (read
        // once a process; another test registers a second language).
        static void Fresh()
        {
            QualitySettings.SetQualityLevel(2, true);
            Player.Reset();
            InputFeed.Reset();
            Controllers.ClearControllers();
            KeyboardController.controlKeysChosen = 0;
            Player.PersistentDataPath = Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            if (Filesystem.Current.Exists("opts.dat"))
            {
                Filesystem.Current.Delete("opts.dat");
            }
            typeof(OptionsSystem).GetProperty("Instance").SetValue(null, null);
            typeof(OptionsSystem).GetField("currentLangData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame;

        // Frames at 60 a second of the wall clock, as the player runs them: GameRunner paces a match by it, and the
        // replays screen waits a second of it before a replay.
        static void Until(Func<bool> done, int frames = 300)
        {
            for (int i = 0; i < frames && !done(); i++)
            {
                while (clock.Elapsed.TotalSeconds < lastFrame + 1.0 / 60.0)
                {
                    Thread.Sleep(1);
                }
                lastFrame = clock.Elapsed.TotalSeconds;
                Player.Frame();
            }
            Assert.True(done());
        }

        static MenuScreen Present(string id)
        {
            MenuScreen screen = null;
            Until(() => (screen = sys.GetPresentScreen()) != null && screen.name.StartsWith(id + "(") && screen.CurrentState == MenuScreen.State.Present);
            return screen;
        }

        sealed class Events : IGameEvents
        {
            public IGameResult ended;
            public void GameStarted(GameRunner runner) { }
            public void GameEnded(IGameResult results) { ended = results; }
        }

        // A key down for a frame, then up for two.
        internal static void Press(KeyCode key)
        {
            InputFeed.SetKey(key, true);
            Player.Frame();
            InputFeed.SetKey(key, false);
            Player.Frame();
            Player.Frame();
        }

        // Moves the focus to the named item of the screen's flow with the arrow keys and presses Yes on it.
        static void Choose(MenuScreen screen, string item)
        {
            MenuKeys.Walk(screen, item, Press);
            Press(KeyCode.Space);
        }

        // The fighters' places at the sim frame where the mode is first done: the runner calls its end callback there,
        // before the slow-motion frames that run until the results, as many as the wall clock gives.
        static Vector3[] EndPlaces(GameRunner runner, Func<bool> over)
        {
            var gameEnd = typeof(GameRunner).GetField("gameEnd", BindingFlags.NonPublic | BindingFlags.Instance);
            Until(() => gameEnd.GetValue(runner) != null, 600);
            var end = (Action<GameRunner.EndMode>)gameEnd.GetValue(runner);
            Vector3[] places = null;
            gameEnd.SetValue(runner, (Action<GameRunner.EndMode>)(reason =>
            {
                places = new[] { runner.SpawnedMode.GetPlayerAgent(0).GetPosition(), runner.SpawnedMode.GetPlayerAgent(1).GetPosition() };
                end(reason);
            }));
            Until(() => places != null && over(), 1500);
            return places;
        }

        // A timed match recorded, the keyboard's fighter walking right; its replay saved by the save-replay popup, and a
        // copy of it, are listed; Down goes from the first row to the second, which Yes plays back with the replays
        // screen's runner to the same places, and which is deleted through the delete popup.
        [Fact]
        public void AReplaySavedAfterAMatchIsListedPlayedBackToTheSameResultAndDeleted()
        {
            Start();
            // The files are made once a process: the replays that other tests left go first.
            var names = new List<string>();
            ReplayFiles.GetReplayList(names, new List<ReplayData.ReplaySaveHeader>());
            names.ForEach(ReplayFiles.DeleteReplay);
            var start = UnityEngine.Object.FindObjectOfType<GameStartScript>();
            var keyboard = Controllers.GetControllers().OfType<KeyboardController>().Single();
            keyboard.AssignDefaults();
            var mode = GameModeSetup.ModeConfig.Default;
            mode.mode = GameModeSetup.Mode.Timed;
            mode.timeFrames = 90;
            var players = new[]
            {
                new GameSetup.PlayerData(keyboard, start.gmd.characterMetas[0], 0, 0, 0, null),
                new GameSetup.PlayerData(ComputerController.GetCPUCtrl(1, 1), start.gmd.characterMetas[0], Host.MatchData.SkinId, 1, 1, null),
            };
            var events = new Events();
            InputFeed.SetKey(KeyCode.RightArrow, true);
            start.StartGameLoadScreen(new GameStartScript.Config(mode, default, 42, true), new GameSetup.StageData(start.gmd.stageMetas[0]), players, events);
            GameRunner match = start.runner;
            Vector3[] recorded = EndPlaces(match, () => events.ended != null);
            Assert.True(recorded[0].x > -5f);
            InputFeed.SetKey(KeyCode.RightArrow, false);
            events.ended.Clear();
            // The match's replay saved as the results screen saves it, over the extras menu.
            sys.RequestSwitchScreen("extras");
            Present("extras");
            sys.RequestPopupScreen("savereplaypopup");
            Present("savereplaypopup");
            Press(KeyCode.Backspace);
            names.Clear();
            ReplayFiles.GetReplayList(names, new List<ReplayData.ReplaySaveHeader>());
            Filesystem.Current.WriteFileBytes("/replays/copy_" + names[0], Filesystem.Current.ReadFileBytes("/replays/" + names[0]));
            names.Clear();
            ReplayFiles.GetReplayList(names, new List<ReplayData.ReplaySaveHeader>());
            Choose(Present("extras"), "replays");
            var screen = Present("replays");
            Player.Frame();
            var rows = screen.GetComponentsInChildren<ReplayButton>().OrderBy(r => r.transform.GetSiblingIndex()).ToArray();
            Assert.Equal(2, rows.Length);
            string kept = names[rows[0].ReplayIndex];
            Assert.All(rows, row => Assert.Equal(GameModeSetup.Mode.Timed, row.Mode));
            Assert.True(screen.transform.Find("Replays").gameObject.activeSelf);
            MenuKeys.Walk(screen, rows[0].gameObject, Press);
            Press(KeyCode.DownArrow);
            Assert.Same(rows[1].gameObject, MenuKeys.Focused(screen).gameObject);
            Press(KeyCode.Space);
            var runner = screen.GetComponentInChildren<GameRunner>();
            Vector3[] played = EndPlaces(runner, () => runner.SpawnedGame == null && screen.ConsumingInputs);
            // The same inputs on the same sim frames give the same places; a frame of walking moves the walker 0.13.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(recorded[i].x, played[i].x, 2);
                Assert.Equal(recorded[i].y, played[i].y, 2);
            }

            Press(KeyCode.V);
            Present("deletereplaypopup");
            Choose(sys.GetPresentScreen(), "Confirm");
            Present("replays");
            Assert.Single(screen.GetComponentsInChildren<ReplayButton>());
            names.Clear();
            ReplayFiles.GetReplayList(names, new List<ReplayData.ReplaySaveHeader>());
            Assert.Equal(new[] { kept }, names);
        }

        [Fact]
        public void TheGalleryShowsTheUnlockedPictureFirstOpensItAndKeepsTheLockedOneLocked()
        {
            Start();
            Choose(Present("mainmenu"), "extras");
            Choose(Present("extras"), "gallery");
            var screen = Present("gallery");
            Player.Frame();
            var slots = screen.GetComponentsInChildren<GallerySlot>();
            Assert.Equal(new[] { Host.GameData.GalleryRender, Host.GameData.GallerySnapshot }, slots.Select(s => s.galleryPictureData.ID));
            Assert.False(slots[0].transform.Find("Lock").gameObject.activeSelf);
            Assert.True(slots[1].transform.Find("Lock").gameObject.activeSelf);
            var picture = screen.transform.Find("Picture").GetComponent<SetSlotPortrait>();

            MenuKeys.Walk(screen, slots[1].gameObject, Press);
            Press(KeyCode.Space);
            Assert.False(picture.gameObject.activeSelf);
            MenuKeys.Walk(screen, slots[0].gameObject, Press);
            Press(KeyCode.Space);
            Assert.True(picture.gameObject.activeSelf);
            Assert.Same(Resources.Load<Texture2D>("Gallery/" + Host.GameData.GalleryRender), picture.rawImage.texture);
            Press(KeyCode.Backspace);
            Assert.False(picture.gameObject.activeSelf);
            Assert.Equal("gallery", sys.CurrentScreen());
            Press(KeyCode.Backspace);
            Present("extras");
        }

        [Fact]
        public void TheCreditsRollUpAndGoBackToTheExtras()
        {
            Start();
            sys.RequestSwitchScreen("credits");
            var roll = (RectTransform)Present("credits").transform.Find("Canvas/Credits");
            float y = roll.localPosition.y;
            Player.Frame();
            Assert.True(roll.localPosition.y > y);
            Until(() => sys.CurrentScreen() == "extras");
        }

        [Fact]
        public void TheJukeboxPlaysAndStopsATrackOnTheMusicPlayer()
        {
            Start();
            sys.RequestSwitchScreen("jukebox");
            var row = Present("jukebox").GetComponentInChildren<JukeboxButton>();
            Assert.Equal(Host.GameData.MusicId, row.transform.Find("Name").GetComponent<TMPro.TMP_Text>().text);
            Assert.True(GameMusicSystem.TryGetInstance(out GameMusicSystem music));
            Press(KeyCode.Space);
            Assert.Equal(Host.GameData.MusicId, music.CurrentMusicID);
            AudioSource source = music.GetComponentsInChildren<AudioSource>()[0];
            Assert.Same(Resources.Load<GameMusic>("Music/" + Host.GameData.MusicId).clip, source.clip);
            Assert.True(source.isPlaying);
            Assert.True(row.IsPlaying());
            Press(KeyCode.Space);
            Assert.Equal("", music.CurrentMusicID);
            Assert.False(source.isPlaying);
            Press(KeyCode.Backspace);
            Present("extras");
        }

        [Fact]
        public void TheMovesListShowsTheMovesOfTheCharacterChosen()
        {
            Start();
            sys.RequestSwitchScreen("movesselect");
            var select = Present("movesselect");
            var slot = select.GetComponentsInChildren<MovesCharacterSlot>().Single();
            Choose(select, slot.name);
            var moves = Present("moves");
            Assert.Equal(Host.MatchData.CharId, sys.sharedState.MovesMenuChosenCharacter.id);
            var buttons = moves.GetComponentsInChildren<MoveButton>();
            Assert.Equal(2, buttons.Length);
            Assert.True(buttons[0].transform.Find("Input/LightNeutral").gameObject.activeSelf);
            Assert.True(buttons[1].transform.Find("Input/LightNeutralAir").gameObject.activeSelf);
            Press(KeyCode.Backspace);
            Present("movesselect");
        }

        [Fact]
        public void TheTutorialPagesThroughItsSlides()
        {
            Start();
            sys.RequestSwitchScreen("newtutorial");
            var tutorial = Present("newtutorial").transform;
            // The page number, the slide's title after the tutorial's own and the slide's text.
            string[] Slide() => new[] { "_pageNumberText", "_slideTitle", "_slideText" }.Select(t => tutorial.Find(t).GetComponent<TMPro.TMP_Text>().text).ToArray();
            Assert.Equal(new[] { "1/2", Localization.crumb_how_to_play + " - tutorial_slide_1_title", "tutorial_slide_1_text" }, Slide());
            Press(KeyCode.RightArrow);
            Assert.Equal(new[] { "2/2", Localization.crumb_how_to_play + " - tutorial_slide_2_title", "tutorial_slide_2_text" }, Slide());
            Press(KeyCode.RightArrow);
            Assert.Equal("1/2", Slide()[0]);
        }

        // A key script: each key pressed for a frame, three frames apart, from the given frame on.
        static string Keys(string dir, string name, int frame, params string[] keys)
        {
            var lines = new List<string>();
            foreach (string key in keys)
            {
                lines.Add(frame + " " + key + " down");
                lines.Add(frame + 1 + " " + key + " up");
                frame += 3;
            }
            string path = Path.Combine(dir, name);
            File.AppendAllLines(path, lines);
            return path;
        }

        // From the host's start with a key script, past the first screens: on the options screen the master volume down twice, the quality
        // down once, the keyboard's next key set (WASD), then No saves them and goes back. Started again, the
        // options are read from opts.dat and shown, and the menu moves with the key set chosen.
        [Fact]
        public void OptionsChangedAreSavedAndShownAgainAfterARestart()
        {
            Fresh();
            string dir = Player.PersistentDataPath;
            Directory.CreateDirectory(dir);
            string[] down = Enumerable.Repeat("DownArrow", 4).ToArray();
            File.WriteAllLines(Path.Combine(dir, "first.txt"), MenuKeys.StartScript);
            File.WriteAllLines(Path.Combine(dir, "second.txt"), MenuKeys.StartScript);
            Keys(dir, "first.txt", MenuKeys.StartFrames + 60, down.Append("Space").ToArray());
            string first = Keys(dir, "first.txt", MenuKeys.StartFrames + 120, new[] { "DownArrow", "LeftArrow", "LeftArrow" }.Concat(down).Append("LeftArrow")
                .Concat(Enumerable.Repeat("DownArrow", 7)).Append("Space").Append("Backspace").ToArray());
            string second = Keys(dir, "second.txt", MenuKeys.StartFrames + 60, "S", "S", "S", "S", "Space");
            try
            {
                Assert.Equal(0, Host.Program.Run(new[] { "--keys", first, "--data", dir, "--frames", (MenuKeys.StartFrames + 240).ToString() }));
                Assert.Equal(1, KeyboardController.controlKeysChosen);
                Assert.True(Filesystem.Current.Exists("opts.dat"));
                // The mixer holds the master volume chosen, in decibels: 0.8 is -0.74 dB.
                object mixer = typeof(GameSound).GetField("mixer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var mixerValues = (Dictionary<string, float>)mixer.GetType().GetField("floats", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mixer);
                Assert.Equal(-0.74f, mixerValues["MasterVolume"], 3);

                // A new process: the options not loaded yet, the quality at the player's default.
                QualitySettings.SetQualityLevel(2, true);
                typeof(OptionsSystem).GetProperty("Instance").SetValue(null, null);
                Player.Reset();
                InputFeed.Reset();
                Controllers.ClearControllers();
                Assert.Equal(0, Host.Program.Run(new[] { "--keys", second, "--data", dir, "--frames", (MenuKeys.StartFrames + 150).ToString() }));
                var screen = UnityEngine.Object.FindObjectOfType<MainOptionsScreen>().transform;
                Assert.Equal(0.8f, screen.Find("Flow/masterVolume").GetComponent<MenuFloatSource>().CurrentValue, 3);
                Assert.Equal("80", screen.Find("Flow/masterVolume/Value").GetComponent<TMPro.TMP_Text>().text);
                Assert.Equal(1, QualitySettings.GetQualityLevel());
                Assert.Equal(1, screen.Find("Flow/Quality").GetComponent<MenuIntSource>().CurrentValue);
                // The quality's name makes the key of its text.
                Assert.Equal(Localization.gfx_quality + ": gfx_quality_format_medium", screen.Find("Flow/Quality").GetComponent<TMPro.TMP_Text>().text);
                Assert.True(SaveFile.Instance.TryReadObject("controls", "statickeyboard", out object keys));
                Assert.Equal(1, GameParse.GetInt(((Dictionary<string, object>)keys)["kc"]));
            }
            finally
            {
                // The next tests find the arrow keys and the default quality.
                KeyboardController.controlKeysChosen = 0;
                KeyboardController.SaveStaticKeyboardSettings();
                QualitySettings.SetQualityLevel(2, true);
            }
        }

        // Left with a new resolution, the options ask to keep it; cancelled, the resolution goes back and the volume
        // changed before it is still saved when the options are left again.
        [Fact]
        public void TheOptionsSaveTheirOtherChangesWhenANewResolutionIsCancelled()
        {
            Start();
            sys.RequestSwitchScreen("options");
            var options = Present("options");
            MenuKeys.Walk(options, "masterVolume", Press);
            Press(KeyCode.LeftArrow);
            MenuKeys.Walk(options, "Resolution", Press);
            Press(KeyCode.LeftArrow);
            Press(KeyCode.Backspace);
            var popup = Present("confirmationpopup");
            Assert.Equal(1600, Screen.currentResolution.width);
            MenuKeys.Walk(popup, "Cancel", Press);
            Press(KeyCode.Space);
            Present("options");
            Assert.Equal(1920, Screen.currentResolution.width);
            Press(KeyCode.Backspace);
            Until(() => sys.CurrentScreen() != "options");
            OptionsSystem.ForceOptionsReload();
            Assert.Equal(0.9f, OptionsSystem.Instance.Sound.MasterVolume, 3);
        }

        // The graphics, sound and language screens under the options write what changed when they close.
        [Fact]
        public void TheGraphicsSoundAndLanguageScreensWriteTheirChangesWhenClosed()
        {
            Start();
            sys.RequestSwitchScreen("options");
            Choose(Present("options"), "soundoptions");
            var sound = Present("soundoptions");
            MenuKeys.Walk(sound, "masterVol", Press);
            Press(KeyCode.LeftArrow);
            Assert.Equal("90", sound.transform.Find("Flow/masterVol/Value").GetComponent<TMPro.TMP_Text>().text);
            Press(KeyCode.Backspace);
            Choose(Present("options"), "graphicsoptions");
            var graphics = Present("graphicsoptions");
            MenuKeys.Walk(graphics, "Quality", Press);
            Press(KeyCode.LeftArrow);
            // The quality by the key that its name makes, the resolution as the screen formats it.
            Assert.Equal(new[] { "gfx_quality_format_medium", "gfx_res_format " + OptionsSystem.Instance.Graphics.Resolution.width + " " + OptionsSystem.Instance.Graphics.Resolution.height },
                new[] { "Quality", "Resolution" }.Select(row => graphics.transform.Find("Flow/" + row).GetComponent<TMPro.TMP_Text>().text));
            Press(KeyCode.Backspace);
            Choose(Present("options"), "langoptions");
            var lang = Present("langoptions");
            Assert.Equal(new[] { "eng" }, lang.GetComponentsInChildren<LangListItem>().Select(l => l.Data.code));
            Assert.Equal("language_eng", lang.GetComponentInChildren<LangListItem>().GetComponent<TMPro.TMP_Text>().text);
            Press(KeyCode.Space);
            Press(KeyCode.Backspace);
            Present("options");

            QualitySettings.SetQualityLevel(2, true);
            OptionsSystem.ForceOptionsReload();
            Assert.Equal(0.9f, OptionsSystem.Instance.Sound.MasterVolume, 3);
            Assert.Equal(1, QualitySettings.GetQualityLevel());
            Assert.Equal("eng", OptionsSystem.Instance.Language.Language);
        }
    }
}
