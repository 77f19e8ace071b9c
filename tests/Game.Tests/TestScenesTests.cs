using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Melvorio;
using Photon.Pun;
using SlapNetwork.STUN.Test;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The game's developer scenes, opened as the program opens them with --scene (Host.Program.Start with the
    /// scene's name) and driven by the keyboard the way their MonoBehaviours read it.
    /// </summary>
    public partial class TestScenesTests
    {
        static void Open(string scene, string data = null)
        {
            Player.Reset();
            InputFeed.Reset();
            Player.PersistentDataPath = data ?? Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Controllers.ClearControllers();
            Host.Program.Start(scene);
            // The scene loads on the first frame.
            Player.Frame();
        }

        // Frames at the player's pace, 60 a second, until done; a minute at most, on a busy machine too.
        static void RunUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            for (int frame = 0; !done(); frame++)
            {
                Assert.True(clock.Elapsed.TotalSeconds < 60, "gave up after a minute");
                while (clock.Elapsed.TotalSeconds < frame / 60.0)
                    Thread.Sleep(1);
                Player.Frame();
            }
        }

        // n frames at the player's pace.
        static void Frames(int n)
        {
            RunUntil(() => n-- <= 0);
        }

        // A key pressed for two frames, after a few frames of none: the menus take a press from a frame of none. The
        // frames run at the player's pace, as the match's frames and its UI follow the clock.
        static void Press(KeyCode key)
        {
            Frames(5);
            InputFeed.SetKey(key, true);
            Frames(2);
            InputFeed.SetKey(key, false);
            Frames(1);
        }

        // Runs the frames of a match until done; gives the frame at which the match ended and player 1's place then, as
        // the runner's end callback sees them: a frame of the player may run two of the match's when it comes late, so a
        // look after it could find the first slow-motion frame past the end too.
        static (int frame, Vector3 place) PlayMatch(GameRunner runner, Func<bool> done)
        {
            var gameEnd = typeof(GameRunner).GetField("gameEnd", BindingFlags.NonPublic | BindingFlags.Instance);
            RunUntil(() => gameEnd.GetValue(runner) != null);
            var onEnd = (Action<GameRunner.EndMode>)gameEnd.GetValue(runner);
            var end = (frame: -1, place: Vector3.zero);
            gameEnd.SetValue(runner, (Action<GameRunner.EndMode>)(reason =>
            {
                end = (runner.SpawnedGame.NextFrameIndex, runner.SpawnedMode.GetPlayerAgent(0).GetPosition());
                onEnd(reason);
            }));
            RunUntil(done);
            Assert.NotEqual(-1, end.frame);
            return end;
        }

        // The agent loader lets go of a cleared match's scenes a second later; its load order is static, so the next
        // scene's loader starts from where this one's ends.
        static void LetGoOfTheMatchScenes()
        {
            Frames(120);
        }

        [Fact]
        public void TestGamePlaysATimedMatchAndSavesItsReplayWhichTestReplaysPlaysBackToTheSameEnd()
        {
            Open(Host.TestScenes.TestGame);
            string data = Player.PersistentDataPath;
            // The files are made once a process: the replays that other tests left go first.
            var names = new List<string>();
            ReplayFiles.GetReplayList(names, new List<ReplayData.ReplaySaveHeader>());
            names.ForEach(ReplayFiles.DeleteReplay);
            var game = UnityEngine.Object.FindObjectOfType<TestGame>();
            Func<string> text = () => game.setupText.text;
            // The scene's mode rules: a timed match of two seconds.
            game.modeConfigDefault.mode = GameModeSetup.Mode.Timed;
            game.modeConfigDefault.timeFrames = 120;
            Press(KeyCode.RightArrow);
            Assert.Contains("P1 Controller: Keyboard", text());
            foreach (var next in new[] { "SETUP MODE", "SETUP ITEMS", "SETUP TEAMS", "SELECT STAGE", "SELECT CHARACTER" })
            {
                Press(KeyCode.Return);
                Assert.StartsWith(next, text());
            }
            Press(KeyCode.Return);
            // Player 1 walks right once the match takes control; the others are CPUs.
            RunUntil(() => game.runner.SpawnedGame != null && game.runner.SpawnedGame.NextFrameIndex > 0 && game.runner.SpawnedMode.AllowControl);
            int control = game.runner.SpawnedGame.NextFrameIndex;
            InputFeed.SetKey(KeyCode.RightArrow, true);
            var recorded = PlayMatch(game.runner, () =>
            {
                if (game.runner.SpawnedGame.NextFrameIndex > control + 40)
                    InputFeed.SetKey(KeyCode.RightArrow, false);
                return text().StartsWith("SAVE REPLAY?");
            });
            Assert.True(recorded.place.x > -5f, "player 1 walked from its spawn point at x -6");
            Assert.Contains("MenuNo: save replay", text());
            string frames = text().Substring("SAVE REPLAY? (".Length).Split(' ')[0];
            Press(KeyCode.X);
            Assert.Contains("Saved replay!", text());
            // Continue: the runner is cleared and the scene is back at the start.
            Press(KeyCode.Return);
            Assert.StartsWith("ASSIGN CONTROLLERS", text());
            LetGoOfTheMatchScenes();

            Open(Host.TestScenes.TestReplays, data);
            var replays = UnityEngine.Object.FindObjectOfType<TestReplays>();
            Assert.StartsWith("1/1", replays.setupText.text);
            Assert.Equal(Host.MatchData.StageId, replays.view.stage.text);
            Assert.Equal(frames + " frames", replays.view.time.text);
            Press(KeyCode.Space);
            Assert.Equal(TestReplays.State.Running, replays.state);
            var played = PlayMatch(replays.runner, () => replays.state == TestReplays.State.PickReplay);
            Assert.Equal(recorded, played);
            LetGoOfTheMatchScenes();
        }

        [Fact]
        public void TestArcadePlaysThePickedMatchAfterItsDialogueAndListsTheMatchesAgain()
        {
            Open(Host.TestScenes.TestArcade);
            var arcade = UnityEngine.Object.FindObjectOfType<TestArcade>();
            // The arcade mode's matches, cut to two seconds.
            arcade.modesetup.arcade.playForTimeFrames = 120;
            Assert.Contains(" --> arcade_match_0", arcade.setupText.text);
            Assert.Contains("arcade_match_1", arcade.setupText.text);
            // The second match: a CPU of level 5 with one stock against the player's three.
            Press(KeyCode.DownArrow);
            Assert.Contains(" --> arcade_match_1", arcade.setupText.text);
            Press(KeyCode.Space);
            Assert.False(arcade.setupmenu.activeSelf);
            // The match waits for its dialogue, which waits for a press.
            RunUntil(() => UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Any(t => t.name == "Text" && t.text == "Ready?"));
            var mode = (GameModeArcade)arcade.runner.SpawnedMode;
            Assert.False(mode.dialogueFinished);
            Assert.Equal(new[] { 3, 1 }, new[] { 0, 1 }.Select(arcade.runner.SpawnedGame.stockindex.GetStockCount));
            // Pressed until the dialogue takes it: it reads its input on the match's frames, which follow the clock, so a
            // press may fall on a frame without one.
            for (int n = 0; !mode.dialogueFinished; n++)
            {
                Assert.True(n < 10, "the press was not taken");
                Press(KeyCode.Space);
                int wait = 30;
                RunUntil(() => mode.dialogueFinished || wait-- <= 0);
            }
            RunUntil(() => mode.AllowControl);
            Assert.Equal(GameModeSetup.Mode.Arcade, arcade.modesetup.modeCfg.mode);
            // The match's stage with its own blast zones, not those of the stage listed after it.
            Assert.True(arcade.runner.Setup.TryGetStage(0, out var stage));
            Assert.Equal((Host.MatchData.StageId, 5f, 5f), (stage.agentId, stage.blastzoneDistUp, stage.blastzoneDistLeft));
            Assert.True(arcade.runner.Setup.TryGetPlayer(1, out var cpu));
            Assert.Equal(5, ((ComputerController)cpu.controller).skillLevel);
            // The time runs out, and two seconds later the list is back.
            RunUntil(() => arcade.runner.SpawnedGame.gameEnded);
            Assert.Equal(0, mode.timerSeconds);
            RunUntil(() => arcade.setupmenu.activeSelf);
            Assert.Null(arcade.runner.SpawnedMode);
            LetGoOfTheMatchScenes();
        }

        [Fact]
        public void PerformanceScenePlaysTheCPUsOfThePickedFightersAndShowsTheFPSAfterItsWarmUp()
        {
            Open(Host.TestScenes.PerformanceScene);
            var test = UnityEngine.Object.FindObjectOfType<PerformanceScene>();
            // Settings: four fighters down to two, the CPUs off and on again, the minute test off and on again.
            foreach (var key in new[] { KeyCode.LeftArrow, KeyCode.LeftArrow, KeyCode.DownArrow, KeyCode.RightArrow, KeyCode.LeftArrow, KeyCode.DownArrow, KeyCode.RightArrow, KeyCode.LeftArrow })
                Press(key);
            Assert.Equal(Color.cyan, test.AmountCharactersButtons.transform.GetChild(2).GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(Color.cyan, test.CPUActiveButton1.image.color);
            Assert.Equal(Color.cyan, test.MinuteTestButton1.image.color);
            Press(KeyCode.Return);
            Assert.True(test.CharactersPanel.activeSelf);
            Assert.False(test.CharacterSelectors.transform.GetChild(2).gameObject.activeSelf);
            // The first fighter one to the right, the second one to the left, then the stage.
            foreach (var key in new[] { KeyCode.RightArrow, KeyCode.DownArrow, KeyCode.LeftArrow })
                Press(key);
            Press(KeyCode.Return);
            Assert.True(test.StagesPanel.activeSelf);
            // The stages that the game offers, without the model viewer's hidden one.
            Assert.Equal(new[] { "stage_test" }, test.StageButtons.transform.Cast<Transform>().Select(b => b.name));
            Press(KeyCode.Space);
            Assert.True(test.runner.Setup.TryGetPlayer(0, out var first));
            Assert.True(test.runner.Setup.TryGetPlayer(1, out var second));
            Assert.Equal(("char_rival", "char_narrator", "skin_narrator_default"), (first.agentId, second.agentId, second.skinId));
            Assert.IsType<ComputerController>(second.controller);
            // The CPUs' match runs; the FPS shows once its 7 s of warm-up are past.
            RunUntil(() => test.runner.SpawnedGame != null && test.runner.SpawnedGame.NextFrameIndex > 6 * 60);
            Assert.False(test.setupCanvas.gameObject.activeSelf);
            Assert.False(test.FPSMenu.activeSelf);
            RunUntil(() => test.FPSText.text.StartsWith("FPS: "));
            Assert.True(test.runner.SpawnedGame.NextFrameIndex > 7 * 60);
            Assert.StartsWith("Time left: 59s", test.TimeLeftText.text);
            // The CPUs fight: one of them takes damage.
            RunUntil(() => Enumerable.Range(0, 2).Any(i => test.runner.SpawnedMode.GetPlayerAgent(i).TryGetCombat(out var combat) && combat.DamageTaken > 0));
            // Yes reloads the scene; the match is cleared.
            Press(KeyCode.Space);
            Assert.True(UnityEngine.Object.FindObjectOfType<PerformanceScene>().SettingsPanel.activeSelf);
            LetGoOfTheMatchScenes();
        }

        [Fact]
        public void TestOnlineConnectsAndOpensALobbyOfItsOwn()
        {
            Open(Host.TestScenes.TestOnline);
            var test = UnityEngine.Object.FindObjectOfType<TestOnline>();
            try
            {
                RunUntil(() => test.setupTextLeftHand.text.Contains("Create new lobby"));
                Press(KeyCode.Space);
                RunUntil(() => test.setupTextLeftHand.text.Contains("Press Start to create lobby"));
                Press(KeyCode.Return);
                // The lobby idles with its one member, this user, listed on the right.
                RunUntil(() => test.setupTextLeftHand.text.Contains("Search for any match") && test.setupTextRightHand.text.Contains("Idle"));
                Assert.True(test.lobby.LobbyValidated);
                Assert.True(test.lobby.TryGetLobbies(out SlapNetLobbyListings lobbies) && lobbies.Joined);
                Assert.Single(test.lobby.GetLobbyMembers(), test.lobby.User);
            }
            finally
            {
                test.lobby.DisconnectFromMatchmaking();
                RunUntil(() => !PhotonNetwork.IsConnected);
            }
        }

        [Fact]
        public void TestOnlineLobbysMatchGivesAPlayerAddedInAFreedSlotNoAcceptOrVisitOfTheOneRemoved()
        {
            var match = new TestOnlineLobby.MatchSetup();
            SlapNetwork.IUser left = new SlapNetwork.Impl.User(1, null), joined = new SlapNetwork.Impl.User(2, null);
            match.AddMatched(left);
            match.AcceptPlayer(left);
            match.VisitPlayer(left);
            match.RemoveMatched(left);
            match.AddMatched(joined);
            Assert.Equal(0, match.HasMatchedIndex(joined));
            Assert.False(match.PlayerAccepted(joined) || match.PlayerVisited(joined));
        }

        [Fact]
        public void TwoP2PTestersFindEachOtherAtTheRendezvousServerAndConnect()
        {
            Open(Host.TestScenes.P2PTester);
            var a = UnityEngine.Object.FindObjectOfType<P2PTestRunner>();
            var b = Host.TestScenes.BuildP2PTester();
            var text = typeof(P2PTestRunner).GetField("_texts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Func<P2PTestRunner, string> log = r => ((UnityEngine.UI.Text)text.GetValue(r)).text ?? "";
            try
            {
                RunUntil(() => log(a).Contains("<color=lime>Got connection to user") && log(b).Contains("<color=lime>Got connection to user"));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(a.gameObject);
                UnityEngine.Object.DestroyImmediate(b.gameObject);
            }
        }
    }
}
