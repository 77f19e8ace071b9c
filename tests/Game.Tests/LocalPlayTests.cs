using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using FileSystem;
using Melvorio;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Local play from the menus as the program starts it (Host.Program.Start: the menu scene with its character
    /// select, stage select, loading and results screens, the match data), driven by the keyboard through the
    /// game's own controller and cursors.
    /// </summary>
    public class LocalPlayTests
    {
        static MenuSystem sys;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame;

        // The program's start with no keys held and no controllers left from other tests, on the main menu.
        static void StartProgram()
        {
            Player.Reset();
            InputFeed.Reset();
            Controllers.ClearControllers();
            KeyboardController.controlKeysChosen = 0;
            Player.PersistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Host.Program.Start();
            // The options and their language read anew, as a new process reads them: another test leaves its own in use.
            OptionsSystem.ForceOptionsReload();
            sys = MenuKeys.PassTheStart(Press, Frame);
        }

        // One frame; while a match is on, frames follow the wall clock at 60 a second, which GameRunner paces by.
        static void Frame()
        {
            if (UnityEngine.Object.FindObjectOfType<GameInstance>() != null)
            {
                while (clock.Elapsed.TotalSeconds < lastFrame + 1.0 / 60.0)
                {
                    Thread.Sleep(1);
                }
            }
            lastFrame = clock.Elapsed.TotalSeconds;
            Player.Frame();
        }

        static void Until(Func<bool> done, int maxFrames)
        {
            for (int n = 0; !done(); n++)
            {
                Assert.True(n < maxFrames, "gave up after " + maxFrames + " frames");
                Frame();
            }
        }

        static MenuScreen Present(string id)
        {
            MenuScreen screen = null;
            Until(() => (screen = sys.GetPresentScreen()) != null && screen.name == id + "(Clone)" && screen.CurrentState == MenuScreen.State.Present, 900);
            return screen;
        }

        // The results screen, once it takes input: it waits while the results animation plays.
        static MenuScreen Results()
        {
            MenuScreen results = Present("resultscreen");
            Until(() => results.ConsumingInputs, 300);
            return results;
        }

        static void Press(KeyCode key)
        {
            InputFeed.SetKey(key, true);
            Frame();
            InputFeed.SetKey(key, false);
            Frame();
            Frame();
        }

        // Holds a key until the keyboard's cursor on character select is where it should be.
        static void Move(KeyCode key, Func<Vector3, bool> there)
        {
            InputFeed.SetKey(key, true);
            Until(() => UnityEngine.Object.FindObjectsOfType<CursorMovement>().Any(c => c.cursorActive && there(c.transform.localPosition)), 120);
            InputFeed.SetKey(key, false);
            Frame();
        }

        // Main menu → Battle → Timed: character select, where the keyboard joins by moving its cursor.
        static SetUpGame ToCharacterSelect()
        {
            Press(KeyCode.Space);
            Present("battlemenu");
            Press(KeyCode.DownArrow);
            Press(KeyCode.Space);
            var setup = Present("charselect").GetComponent<SetUpGame>();
            Move(KeyCode.UpArrow, at => true);
            return setup;
        }

        [Fact]
        public void TheKeyboardAndACpuPlayAMatchFromTheMenusThenARematchAndGoBackToTheMainMenu()
        {
            StartProgram();
            var start = UnityEngine.Object.FindObjectOfType<GameStartScript>();
            try
            {
                PlayToTheMainMenu(start);
            }
            finally
            {
                // A match left on drops its load requests, which AgentLoading keeps in static state.
                start.runner.ClearRunner();
            }
        }

        static void PlayToTheMainMenu(GameStartScript start)
        {
            // The main menu plays the one track; the stage plays it too, in the match.
            Assert.True(GameMusicSystem.TryGetInstance(out var music) && music.CurrentMusicID == Host.GameData.MusicId);
            SetUpGame setup = ToCharacterSelect();
            PlayerSlotContainer player = setup.PlayerSlots[0], cpu = setup.PlayerSlots[1];
            Assert.Equal(PlayerSlotContainer.State.PlayerSlot, player.state);

            // The fighter's tile is above, the second slot's toggle below left; the CPU takes the fighter too.
            Move(KeyCode.UpArrow, at => at.y >= 150f);
            Press(KeyCode.Space);
            Assert.Equal(Host.MatchData.CharId, player.CurrentCharMeta.id);
            Move(KeyCode.DownArrow, at => at.y <= -150f);
            Move(KeyCode.LeftArrow, at => at.x <= -150f);
            // The toggle steps through the slot's states in versus: closed, player, CPU.
            Press(KeyCode.Space);
            Assert.Equal(PlayerSlotContainer.State.PlayerSlot, cpu.state);
            Press(KeyCode.Space);
            Assert.Equal(PlayerSlotContainer.State.CPUSlot, cpu.state);
            Move(KeyCode.UpArrow, at => at.y >= 150f);
            Move(KeyCode.RightArrow, at => at.x >= 0f);
            Press(KeyCode.Space);
            Assert.Equal(Host.MatchData.CharId, cpu.CurrentCharMeta.id);
            // All are ready: the ready banner shows, with its texts.
            Transform banner = setup.transform.Find("Canvas/Ready");
            Assert.True(banner.gameObject.activeInHierarchy);
            Assert.Equal(new[] { "charsel_banner_ready", "charsel_banner_start" }, banner.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text));
            // The arrow that raises the CPU's level is under its slot, right of its middle: 5 raised to 8.
            Move(KeyCode.DownArrow, at => at.y <= -420f);
            Move(KeyCode.LeftArrow, at => at.x <= -30f);
            for (int i = 0; i < 3; i++)
            {
                Press(KeyCode.Space);
            }

            // A match of one second keeps the test short; the rules screen sets whole minutes.
            start.modesetup.modeCfg.timeFrames = 60;
            Press(KeyCode.Return);
            Present("stageselect");
            // Stage select's announcer line plays on a source; the versus screen plays its track until the match begins.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<GameVOSource>(), vo => vo.source.clip?.name == "stage_select");
            Press(KeyCode.Space);
            Until(() => music.CurrentMusicID == Host.GameData.VersusMusicId, 120);
            Until(() => sys.sharedState.isIngame, 900);
            Assert.Equal(Host.MatchData.StageId, sys.sharedState.RetrieveStageSelection().id);
            Assert.Equal(2, start.runner.Setup.PlayerCount);
            Assert.True(start.runner.Setup.TryGetPlayer(0, out var first) && first.controller is KeyboardController);
            Assert.True(start.runner.Setup.TryGetPlayer(1, out var second) && ((ComputerController)second.controller).skillLevel == 8);
            Assert.Equal(Host.GameData.MusicId, music.CurrentMusicID);

            // Results: a panel a player; Down and Up each visit the buttons in turn; the replay is saved from its popup;
            // then a rematch.
            MenuScreen results = Results();
            Assert.Equal(2, results.GetComponentsInChildren<PlacementUIContainer>().Length);
            Assert.Equal(new[] { Host.MatchData.CharId, Host.MatchData.CharId },
                results.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.name == "charName").Select(t => t.text));
            var replays = new List<string>();
            ReplayFiles.GetReplayList(replays, new List<ReplayData.ReplaySaveHeader>());
            int saved = replays.Count;
            string[] buttons = { "Rematch", "CharacterSelect", "MainMenu", "SaveReplay" };
            for (int i = 1; i < buttons.Length; i++)
            {
                Press(KeyCode.DownArrow);
                Assert.Equal(buttons[i], MenuKeys.Focused(results).name);
            }
            Press(KeyCode.Space);
            Present("savereplaypopup");
            replays.Clear();
            ReplayFiles.GetReplayList(replays, new List<ReplayData.ReplaySaveHeader>());
            Assert.Equal(saved + 1, replays.Count);
            Press(KeyCode.Escape);
            Present("resultscreen");
            for (int i = buttons.Length - 2; i >= 0; i--)
            {
                Press(KeyCode.UpArrow);
                Assert.Equal(buttons[i], MenuKeys.Focused(results).name);
            }
            Press(KeyCode.Space);
            Present("loading");
            Until(() => sys.sharedState.isIngame, 900);

            Results();
            Press(KeyCode.DownArrow);
            Press(KeyCode.DownArrow);
            Press(KeyCode.Space);
            Present("mainmenu");
            Assert.Null(UnityEngine.Object.FindObjectOfType<GameInstance>());
        }

        [Fact]
        public void AKeyBoundInCharacterSelectIsSavedAndAppliedWhenTheKeyboardJoinsAfterARestart()
        {
            StartProgram();
            var keyboard = Controllers.GetControllers().OfType<KeyboardController>().Single();
            try
            {
                PlayerSlotContainer slot = ToCharacterSelect().PlayerSlots[0];
                // C, held a few frames as a player holds it, opens the controls of the player's slot on its first row,
                // Attack: G is bound to it, Done saves.
                InputFeed.SetKey(KeyCode.C, true);
                Frame();
                Frame();
                Press(KeyCode.C);
                Assert.True(slot.bindingsWindow.Opened);
                Assert.Equal(new[] { "attack", "strong", "special", "jump", "defend", "grabmacro", "fun", "taunt" }.Select(a => "action_" + a),
                    slot.bindingsWindow.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.name == "Action").Select(t => t.text));
                Press(KeyCode.G);
                Press(KeyCode.DownArrow);
                Press(KeyCode.Space);
                Assert.False(slot.bindingsWindow.Opened);
                Assert.Contains("\"G\":\"Attack\"", Filesystem.Current.ReadFileText("controls.json"));
                // The C that opened the window was held before the rows listened: it stays on Defend alone.
                Assert.Equal(new[] { GIA.Defend }, keyboard.Bindings.Where(b => b.slotName == "C").Select(b => b.action));

                // A restart: a new keyboard with the default keys, the saves and the controls read again.
                keyboard.AssignDefaults();
                SaveFile.Instance.ReloadSavesFromFile();
                typeof(ControlSave).TypeInitializer.Invoke(null, null);
                StartProgram();
                Assert.DoesNotContain(keyboard.Bindings, b => b.slotName == "G");
                ToCharacterSelect();
                Assert.Contains(keyboard.Bindings, b => b.slotName == "G" && b.action == GIA.Attack);
            }
            finally
            {
                keyboard.AssignDefaults();
                keyboard.SaveCurrentConfig();
            }
        }
    }
}
