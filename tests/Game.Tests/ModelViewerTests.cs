using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melvorio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    // The model viewer and the capture tools, opened as the program opens their scenes and driven by the keyboard, the
    // viewer's Unity UI through the event system.
    public partial class TestScenesTests
    {
        [Fact]
        public void TestGamesModelViewerPlaysTheMovePickedInItsDropdownAndCancelEndsThePose()
        {
            Open(Host.TestScenes.TestGame);
            var game = UnityEngine.Object.FindObjectOfType<TestGame>();
            Press(KeyCode.RightArrow);
            Press(KeyCode.Return);
            // Stock, Sports, then the model viewer (the stage viewer is left out outside the editor).
            Press(KeyCode.RightArrow);
            Press(KeyCode.RightArrow);
            Assert.Contains("ModelViewer", game.setupText.text);
            // It skips the teams and the stage: its own stage is picked.
            Press(KeyCode.Return);
            Press(KeyCode.Return);
            Assert.StartsWith("SELECT CHARACTER", game.setupText.text);
            Press(KeyCode.Return);
            ModelViewerUI ui = null;
            RunUntil(() => (ui = UnityEngine.Object.FindObjectOfType<ModelViewerUI>()) != null && ui.DropdownAnimation.options.Count > 0 && ui.playButton.interactable);
            Assert.Equal(2, game.runner.SpawnedMode.PlayerAgents);
            Assert.True(game.runner.Setup.TryGetStage(0, out var stage));
            Assert.Equal("stage_modelviewer", stage.agentId);
            Assert.Equal(new[] { "idle", "jab", "turn around", "jump", "grab", "guard", "strong", "special", "winner" }, ui.DropdownAnimation.options.Select(o => o.text));
            GameAgent fighter = game.runner.SpawnedMode.GetPlayerAgent(0);
            fighter.TryGetStateMachine(out var machine);
            // The fighter's states, from a press until the move is over and Play can be pressed again.
            Func<KeyCode, string[]> play = key =>
            {
                var states = new List<string>();
                Frames(5);
                InputFeed.SetKey(key, true);
                RunUntil(() =>
                {
                    string state = machine.GetStateName(machine.CurrentStateId);
                    if (states.Count == 0 || states[states.Count - 1] != state)
                        states.Add(state);
                    return states.Contains("attack") && state == "idle" && ui.playButton.interactable;
                });
                InputFeed.SetKey(key, false);
                return states.ToArray();
            };

            // An arrow selects the move dropdown; Return opens it (and pauses the match), Down marks the jab, Return
            // picks it (and resumes): the viewer plays the move picked.
            Press(KeyCode.DownArrow);
            Assert.Equal(ui.DropdownAnimation.gameObject, EventSystem.current.currentSelectedGameObject);
            Press(KeyCode.Return);
            Press(KeyCode.DownArrow);
            Assert.Equal(new[] { "idle", "attack", "idle" }, play(KeyCode.Return));
            Assert.Equal(1, ui.DropdownAnimation.value);
            // Down to Play, Space clicks it: the jab again.
            Press(KeyCode.DownArrow);
            Assert.Equal(ui.playButton.gameObject, EventSystem.current.currentSelectedGameObject);
            Assert.Equal(new[] { "idle", "attack", "idle" }, play(KeyCode.Space));

            // The winner pose holds until Cancel, below the move panel, ends it.
            Press(KeyCode.UpArrow);
            Press(KeyCode.Return);
            for (int i = 1; i < 8; i++)
                Press(KeyCode.DownArrow);
            Press(KeyCode.Return);
            Frames(30);
            Assert.Equal("winner", machine.GetStateName(machine.CurrentStateId));
            Press(KeyCode.DownArrow);
            Assert.Equal(ui.cancelButton.gameObject, EventSystem.current.currentSelectedGameObject);
            Press(KeyCode.Space);
            Assert.Equal("idle", machine.GetStateName(machine.CurrentStateId));

            // Below Cancel, the mode dropdown: Edge hangs the fighter from the ledge that it faces, its ledge moves
            // listed; Play (up twice) plays it, the get up, which climbs onto the stage, and the viewer stands
            // the fighter in the middle again.
            fighter.TryGetMovement(out var move);
            Func<string> state = () => machine.GetStateName(machine.CurrentStateId);
            Action<int> mode = n =>
            {
                Press(KeyCode.Return);
                for (int i = 0; i < n; i++)
                    Press(KeyCode.DownArrow);
                Press(KeyCode.Return);
            };
            Action playFirst = () =>
            {
                Press(KeyCode.UpArrow);
                Press(KeyCode.UpArrow);
                Assert.Equal(ui.playButton.gameObject, EventSystem.current.currentSelectedGameObject);
                Press(KeyCode.Space);
            };
            Press(KeyCode.DownArrow);
            Assert.Equal(ui.DropdownMode.gameObject, EventSystem.current.currentSelectedGameObject);
            mode(1);
            RunUntil(() => state() == GameAgentStateMachine.GrabEdgeMoveID && ui.DropdownAnimation.options.Count > 0);
            Assert.Equal(new[] { "get up" }, ui.DropdownAnimation.options.Select(o => o.text));
            Assert.True(Math.Abs(fighter.GetPosition().x) > 17f && fighter.GetPosition().y < 0f);
            playFirst();
            RunUntil(() => state() == "idle" && move.MovementState.grounded);
            Assert.True(Math.Abs(fighter.GetPosition().x) < 17f && fighter.GetPosition().y == 0f);
            RunUntil(() => fighter.GetPosition() == Vector3.zero && ui.playButton.interactable);

            // Down knocks the fighter down from above the middle: down, with the get up listed, which gets it up.
            Press(KeyCode.DownArrow);
            Press(KeyCode.DownArrow);
            mode(2);
            RunUntil(() => state() == "down" && ui.DropdownAnimation.options.Count > 0);
            Assert.Equal(new[] { "get up" }, ui.DropdownAnimation.options.Select(o => o.text));
            playFirst();
            RunUntil(() => state() == "getup");
            RunUntil(() => state() == "idle" && ui.playButton.interactable);

            // Run all, below the mode dropdown, plays each mode's moves, the techs (main launched from above the middle
            // techs neutral, backward and forward) and the grabbed test (held in grabbedidle, the status Grabbed, until
            // the escape that it plays), then closes its panel.
            for (int i = 0; i < 3; i++)
                Press(KeyCode.DownArrow);
            Assert.Equal("RunAll", EventSystem.current.currentSelectedGameObject.name);
            Press(KeyCode.Space);
            Assert.True(ui.RunAllAnimationsUI.activeSelf);
            var seen = new List<string>();
            var launchedFrom = new List<float>();
            bool grabbedLabel = false;
            RunUntil(() =>
            {
                if (seen.Count == 0 || seen[seen.Count - 1] != state())
                {
                    seen.Add(state());
                    if (state() == GameAgentStateMachine.FlyMoveID)
                        launchedFrom.Add(fighter.GetPosition().y);
                }
                grabbedLabel |= state() == "grabbedidle" && ui.status.text == "Grabbed";
                return !ui.RunAllAnimationsUI.activeSelf;
            });
            Assert.Equal(3, seen.Count(s => s == "tech"));
            Assert.All(launchedFrom, y => Assert.InRange(y, 9.5f, 10f));
            Assert.Contains("grabbed grabbedidle escape", string.Join(" ", seen));
            Assert.True(grabbedLabel);
            LetGoOfTheMatchScenes();
        }

        [Fact]
        public void ModelViewerSavesABlankScreenshotOfTheShownContainerOrOfEachWithShift()
        {
            Open(Host.ModelViewerScenes.ModelViewer);
            string data = Player.PersistentDataPath;
            Func<string[]> shots = () => Directory.GetFiles(data, "*.png").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Press(KeyCode.RightArrow);
            Press(KeyCode.C);
            Assert.Equal(new[] { "skin_test_default_1.png" }, shots());
            var picture = new Texture2D(1, 1);
            Assert.True(picture.LoadImage(File.ReadAllBytes(Path.Combine(data, "skin_test_default_1.png"))));
            Assert.Equal((Screen.width, Screen.height), (picture.width, picture.height));
            InputFeed.SetKey(KeyCode.LeftShift, true);
            Press(KeyCode.C);
            InputFeed.SetKey(KeyCode.LeftShift, false);
            RunUntil(() => shots().Length == 4);
            Assert.Equal(Enumerable.Range(0, 4).Select(i => "skin_test_default_" + i + ".png"), shots());
        }
    }
}
