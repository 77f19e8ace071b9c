/*
 * Drives keyboard input, menu polling, replays and saved bindings through the game's own classes.
 * Keys set with InputFeed.SetKey or a host key script flow through a KeyboardController into
 * GameInput frame buffers. A replay goes from RecordInput through ReplayFiles save, list and load
 * into GameReplay.replayData, then out through ReplayController. A binding goes from SwapBinding
 * into SaveFile and back through LoadSavedConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileSystem;
using Melvorio;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Btn = Melvorio.GameInputState.btnState;

namespace Game.Tests
{
    // Controllers, input and replays. The keyboard, Controllers, GameReplay.replayData and Filesystem.Current are
    // static and shared by every test, so each test starts them again and puts the keyboard's default bindings back.
    public class InputReplayTests
    {
        static void Fresh()
        {
            Player.Reset();
            // InputFeed.Reset releases keys left down by an earlier test, and each test gets a new
            // data folder for its saved replays and controls.
            InputFeed.Reset();
            Player.PersistentDataPath = Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
        }

        static KeyboardController StartKeyboard()
        {
            Fresh();
            // The list is emptied before StartAll so Single finds exactly one KeyboardController;
            // Single throws on none or several.
            Controllers.ClearControllers();
            StartControllers.StartAll();
            var kb = (KeyboardController)Controllers.GetControllers().Single(c => c is KeyboardController);
            kb.AssignDefaults();
            return kb;
        }

        [Fact]
        public void KeysFromTheHostScriptReachTheKeyboardInputEachFrame()
        {
            Fresh();
            Controllers.ClearControllers();
            string script = Path.GetTempFileName();
            // Each line names a frame, a KeyCode name and down or up, and the blank line is
            // accepted. Space is held from frame 2 to 5, and RightArrow from frame 3 on.
            File.WriteAllText(script, "2 Space down\n3 RightArrow down\n\n5 Space up\n");
            // The host's menu scene starts the controllers (TestMenu.Start); they are polled from frame 1.
            Assert.Equal(0, Host.Program.Run(new[] { "--frames", "8", "--keys", script }));

            GameInput input = Controllers.Inputs.Single(i => i.controller is KeyboardController);
            var jumps = new List<Btn>();
            // Read oldest to newest over the last seven frames, Space held for three polls gives
            // DOWN, HOLD, HOLD, then UP on release, with NOT before and after.
            for (int ago = 6; ago >= 0; ago--)
            {
                Assert.True(input.TryGetFrame(ago, out GameInputFrame f));
                jumps.Add(f.state.jump);
            }
            Assert.Equal(new[] { Btn.NOT, Btn.DOWN, Btn.HOLD, Btn.HOLD, Btn.UP, Btn.NOT, Btn.NOT }, jumps);
            Assert.Equal(1, input.GetBuffer()[0].state.Horizontal);
            Assert.Equal(0, input.GetBuffer()[5].state.Horizontal);

            // An unknown key name gives exit code 2, as a --frames option with no value does.
            File.WriteAllText(script, "1 NoSuchKey down\n");
            Assert.Equal(2, Host.Program.Run(new[] { "--keys", script }));
            File.Delete(script);
        }

        [Fact]
        public void AMenuButtonIsDownOnTheFramePressedThenHeld()
        {
            var kb = StartKeyboard();
            var menu = new GameInput();
            // Space is already down at the first poll of a new GameInput, yet MenuYes is false,
            // because a held key is not a press. Released and pressed again, it counts on that
            // poll only, and the next poll reports a hold.
            InputFeed.SetKey(KeyCode.Space, true);
            Controllers.PollMenuWith(ref menu, kb);
            Assert.False(Controllers.MenuYes(menu.GetBuffer()));
            InputFeed.SetKey(KeyCode.Space, false);
            Controllers.PollMenuWith(ref menu, kb);
            InputFeed.SetKey(KeyCode.Space, true);
            Controllers.PollMenuWith(ref menu, kb);
            Assert.True(Controllers.MenuYes(menu.GetBuffer()));
            Controllers.PollMenuWith(ref menu, kb);
            Assert.False(Controllers.MenuYes(menu.GetBuffer()));
            Assert.True(Controllers.MenuYesHold(menu.GetBuffer()));
        }

        /// <summary>
        /// Players 0 and 2 are active, with 2 as a CPU. Player 0 holds jump on frames 0, 3, 6 and
        /// 9, with stick x alternating 1 and -1 and y at -1 from frame 5. Player 2 attacks from
        /// frame 3 with the second stick up.
        /// </summary>
        static ReplayData Recorded(int frames)
        {
            var rec = new ReplayData();
            rec.players[0].active = true;
            rec.players[0].CharacterID = "char_test";
            rec.players[0].SkinID = "skin_test_default";
            rec.players[2].active = true;
            rec.players[2].cpu = true;
            rec.players[2].CharacterID = "char_other";
            rec.stage.StageID = "stage_test";
            rec.onlineNames[2] = "Bob";
            rec.randomseed = 42;
            rec.ConfigInputChannels();
            var s = new GameInputState();
            for (int f = 0; f < frames; f++)
            {
                s.reset();
                s.jump = f % 3 == 0 ? Btn.HOLD : Btn.NOT;
                s.ControlDir = new Vector2(f % 2 == 0 ? 1 : -1, f > 4 ? -1 : 0);
                rec.RecordInput(0, f, s.GetP2P());
                s.reset();
                s.attack = f > 2 ? Btn.HOLD : Btn.NOT;
                s.ControlDir2nd = new Vector2(0, 1);
                rec.RecordInput(2, f, s.GetP2P());
            }
            return rec;
        }

        [Fact]
        public void ASavedReplayListsLoadsAndFeedsTheSameInputsBack()
        {
            Fresh();
            const int frames = 12;
            ReplayData rec = Recorded(frames);
            // A unique name keeps the list lookup from matching a replay left by another run.
            string name = "test-" + Guid.NewGuid().ToString("N") + ".replay";
            ReplayFiles.SaveCurrentReplay(name, frames, rec);
            try
            {
                var names = new List<string>();
                var headers = new List<ReplayData.ReplaySaveHeader>();
                // names and headers are filled in step, so one index gives a replay's name, its
                // header and the replay to load.
                ReplayFiles.GetReplayList(names, headers);
                int index = names.IndexOf(name);
                Assert.True(index >= 0);
                Assert.Equal(frames, headers[index].framesPlayed);
                Assert.Equal("char_other", headers[index].player2.CharacterID);

                Assert.True(ReplayFiles.LoadReplay(index, GameReplay.replayData));
                ReplayData loaded = GameReplay.replayData;
                Assert.Equal("stage_test", loaded.stage.StageID);
                Assert.Equal("skin_test_default", loaded.players[0].SkinID);
                Assert.Equal(new[] { "", "", "Bob", "" }, loaded.onlineNames);
                Assert.Equal(42, loaded.randomseed);
                Assert.False(loaded.players[1].active);

                foreach (int p in new[] { 0, 2 })
                {
                    var ctrl = new ReplayController();
                    // Given only a player index, the controller must play the inputs from
                    // GameReplay.replayData loaded above.
                    ctrl.Prepare(p);
                    var input = new GameInput { controller = ctrl };
                    for (int f = 0; f < frames; f++)
                    {
                        input.PollFrame();
                        // Each PollFrame moves the controller one frame, so after twelve polls
                        // nextFrame is 12.
                        Assert.True(rec.ReadInput(p, f).Equal(input.GetBuffer()[0].state.GetP2P()));
                    }
                    Assert.Equal(frames, ctrl.nextFrame);
                }
            }
            finally
            {
                ReplayFiles.DeleteReplay(name);
            }
        }

        [Fact]
        public void AReplayFileCutShortIsRefused()
        {
            Fresh();
            // A full 30-frame file is cut below to 100 bytes and to the header plus 3 bytes.
            byte[] file = Recorded(30).GetReplayFile(30);
            string name = "test-" + Guid.NewGuid().ToString("N") + ".replay";
            try
            {
                foreach (int length in new[] { 100, ReplayData.ReplaySaveHeader.bytes + 3 })
                {
                    Filesystem.Current.WriteFileBytes("/replays/" + name, file.Take(length).ToArray());
                    var names = new List<string>();
                    ReplayFiles.GetReplayList(names, new List<ReplayData.ReplaySaveHeader>());
                    // A file shorter than the header is listed as "ERROR " plus its name; one with
                    // a whole header is listed by name. Either way the file is cut, and LoadReplay
                    // refuses it.
                    int index = names.IndexOf(length < ReplayData.ReplaySaveHeader.bytes ? "ERROR " + name : name);
                    Assert.True(index >= 0);
                    Assert.False(ReplayFiles.LoadReplay(index, new ReplayData()));
                }
            }
            finally
            {
                ReplayFiles.DeleteReplay(name);
            }
        }

        [Fact]
        public void ASwappedBindingIsSavedAndLoadedAgain()
        {
            var kb = StartKeyboard();
            try
            {
                ControlBinding space = kb.Bindings.Single(b => b.slotName == "Space");
                ControlBinding ctrl = kb.Bindings.Single(b => b.slotName == "LeftControl");
                // By default Space is Jump and LeftControl is Attack; the saved dictionary below
                // shows them exchanged.
                kb.SwapBinding(space, ctrl);
                Assert.False(kb.IsDefault());
                kb.SaveCurrentConfig();

                SaveFile.Instance.ReloadSavesFromFile();
                Assert.True(SaveFile.Instance.TryReadObject("controls", "savedcontrols", out object saved));
                // The saved object maps a controller key to a dictionary from key slot name to
                // action name.
                var keyboard = (Dictionary<string, object>)((Dictionary<string, object>)saved)["KEYBOARDCTRL"];
                Assert.Equal("Jump", keyboard["LeftControl"]);
                Assert.Equal("Attack", keyboard["Space"]);

                kb.AssignDefaults();
                kb.LoadSavedConfig();
                var state = new GameInputState();
                InputFeed.SetKey(KeyCode.LeftControl, true);
                kb.PollIntoState(ref state);
                Assert.Equal(Btn.HOLD, state.jump);
                Assert.Equal(Btn.NOT, state.attack);
            }
            finally
            {
                // The defaults are saved back so the swapped layout does not stay in the shared
                // save for later tests.
                kb.AssignDefaults();
                kb.SaveCurrentConfig();
            }
        }
    }
}
