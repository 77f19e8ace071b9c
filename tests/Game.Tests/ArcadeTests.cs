using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Melvorio;
using TMPro;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Arcade mode as the program starts it (Host.Program.Start: the menu scene, the match and arcade data), played
    /// from the main menu with the keyboard: character select in arcade mode, the ladder, its matches against the CPU,
    /// the game over screen, the arcade results and the record in arcaderecords.dat.
    /// </summary>
    public class ArcadeTests
    {
        static MenuSystem sys;
        // One frame of the player loop, paced as the match tests pace it.
        static void Frame() => MatchStartTests.Frame();

        static void Until(Func<bool> done, int maxFrames)
        {
            for (int n = 0; !done(); n++)
            {
                Assert.True(n < maxFrames, "gave up after " + maxFrames + " frames");
                Frame();
            }
        }

        static void Present(string id)
        {
            Until(() => sys.GetPresentScreen() is MenuScreen s && s.name == id + "(Clone)" && s.CurrentState == MenuScreen.State.Present, 900);
        }

        static void Press(KeyCode key)
        {
            InputFeed.SetKey(key, true);
            Frame();
            InputFeed.SetKey(key, false);
            Frame();
            Frame();
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Frame();
            }
        }

        // Holds the key until the keyboard's cursor on character select is there.
        static void Move(KeyCode key, Func<Vector3, bool> there)
        {
            InputFeed.SetKey(key, true);
            Until(() => UnityEngine.Object.FindObjectsOfType<CursorMovement>().Any(c => c.cursorActive && there(c.transform.localPosition)), 120);
            InputFeed.SetKey(key, false);
            Frame();
        }

        // From the ladder (its card takes input a second after it opens): the next match, the stage's number on the loading
        // screen, its dialogue, until the fight begins. The dialogue shows the player's line, then the CPU's, each waiting
        // for a press.
        static GameRunner Fight(GameStartScript start, int stage)
        {
            Present("arcade");
            Frames(70);
            Press(KeyCode.Space);
            Until(() => UnityEngine.Object.FindObjectOfType<LoadScreen>() is LoadScreen load
                && load.transform.Find("StageText").GetComponent<TMP_Text>().text == "menu_arcade_stage " + stage, 300);
            foreach (var side in new[] { "playerHolder", "otherHolder" })
            {
                Transform box = null;
                Until(() => (box = UnityEngine.Object.FindObjectsOfType<ArcadeDialogueUI>().SelectMany(ui => ui.GetComponentsInChildren<Transform>())
                    .FirstOrDefault(t => t.name == side && t.Find("TalkBlip").gameObject.activeSelf)) != null, 900);
                Frames(30);
                Assert.True(box.Find("TalkBlip").gameObject.activeInHierarchy);
                Assert.False(((GameModeArcade)start.runner.SpawnedMode).dialogueFinished);
                Assert.Equal(Host.MatchData.CharId + "_arcade_line", box.Find("Text").GetComponent<TMP_Text>().text);
                // Pressed until the dialogue takes it: the runner reads the dialogue's input on the match's frames, which
                // follow the clock, so a press may fall on a frame without one.
                for (int n = 0; box.Find("TalkBlip").gameObject.activeSelf; n++)
                {
                    Assert.True(n < 10, "the press was not taken");
                    Press(KeyCode.Space);
                }
            }
            Until(() => start.runner.SpawnedMode is GameModeArcade arcade && arcade.dialogueFinished && arcade.AllowControl, 900);
            return start.runner;
        }

        // The CPU knocked below the stage loses its one stock, and the match.
        static void Win(GameRunner runner)
        {
            runner.SpawnedMode.GetPlayerAgent(1).TryGetMovement(out var movement);
            movement.TeleportTo(new Vector2(0f, -30f));
            Until(() => runner.SpawnedGame.gameEnded, 60);
        }

        [Fact]
        public void ALadderIsClearedAfterALossAndARetryAndItsRecordIsSaved()
        {
            Player.Reset();
            InputFeed.Reset();
            Controllers.ClearControllers();
            KeyboardController.controlKeysChosen = 0;
            Player.PersistentDataPath = Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Host.Program.Start();
            // The options and their language read anew, as a new process reads them: another test leaves its own in use.
            OptionsSystem.ForceOptionsReload();
            sys = MenuKeys.PassTheStart(Press, Frame);
            var start = UnityEngine.Object.FindObjectOfType<GameStartScript>();
            try
            {
                // Main menu → arcade opens character select in arcade mode: the keyboard joins, picks the fighter, makes
                // it one step harder, starts.
                Press(KeyCode.DownArrow);
                Press(KeyCode.DownArrow);
                Press(KeyCode.Space);
                Present("charselect");
                Move(KeyCode.UpArrow, at => at.y >= 150f);
                // Over the fighter's tile, reached from the random tile below it, its best time shows: none yet.
                var setup = UnityEngine.Object.FindObjectOfType<SetUpGame>();
                Assert.True(setup.arcadeSelectedCharacterBestTimeLabel.activeInHierarchy);
                Assert.Equal("menu_arcade_best_time --:--", setup.arcadeSelectedCharacterBestTimeText.text);
                Press(KeyCode.Space);
                Move(KeyCode.RightArrow, at => at.x >= 150f);
                Move(KeyCode.DownArrow, at => at.y <= -350f);
                Press(KeyCode.Space);
                Press(KeyCode.Return);
                Present("arcade");
                var run = (ArcadeProgressScreen.Data)sys.sharedState.GetData(ArcadeProgressScreen.DataKey);
                Assert.Equal((Host.MatchData.CharId, 1), (run.character.id, run.difficultyIndex));
                Assert.Equal(Host.ArcadeData.Matches, run.builtNodes.Length);
                Assert.All(run.builtNodes, n => Assert.Equal((Host.MatchData.CharId, Host.MatchData.StageId, 3, 1),
                    (n.match0.opponentChar, n.match0.stage, n.match0.playerStocks, n.match0.opponentStocks)));

                // The first match is won: back to the ladder, at its second match.
                Win(Fight(start, 1));
                Present("arcade");
                Assert.Equal(1, run.currStage);

                // The second is lost, walking off three times: game over; Retry plays it again.
                var runner = Fight(start, 2);
                InputFeed.SetKey(KeyCode.LeftArrow, true);
                Until(() => runner.SpawnedGame.gameEnded, 900);
                InputFeed.SetKey(KeyCode.LeftArrow, false);
                Present("arcadegameover");
                Assert.Equal(1, run.retries);
                Press(KeyCode.Space);

                // Won, it clears the ladder: the arcade results, and the record (easy, one continue) in arcaderecords.dat.
                Win(Fight(start, 2));
                Present("arcaderesultscreen");
                var texts = sys.GetPresentScreen().GetComponentsInChildren<TMP_Text>();
                Assert.Equal(Host.MatchData.CharId, texts.Single(t => t.name == "characterText").text);
                Assert.Equal(Localization.menu_arcade_difficulty_title + ": arcade_difficulty_1", texts.Single(t => t.name == "difficultyText").text);
                Assert.Null(sys.sharedState.GetData(ArcadeProgressScreen.DataKey));
                var records = ArcadeRecords.Instance;
                records.ReloadRecordsFromFile();
                Assert.True(records.TryGetRecord(run.character.achievementIndex, out ArcadeRecords.Record saved));
                Assert.Equal((1, 1), (saved.difficulty, saved.continues));
                Assert.Equal("menu_arcade_time " + TextUtility.FormatTimer(saved.seconds, false), texts.Single(t => t.name == "timeText").text);
            }
            finally
            {
                start.runner.ClearRunner();
            }
        }
    }
}
