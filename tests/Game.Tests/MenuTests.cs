/*
 * Drives the menu scene through the frame loop and checks the start sequence, screen switching,
 * popups, focus movement, the slime transition and resource loading. Scene resets the shared
 * static state, gives the player a new temporary data path, registers the game data, builds the
 * host's menu and appends test screens as registered resources, then presses through the start so
 * each test begins at the main menu. Press, Frames, Until and Present all advance Player.Frame, so
 * every result is only seen after the frames the menu needs. The static log and sys are shared by
 * all tests; xunit runs a class's tests one at a time, and these fields rely on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Melvorio;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    // The menu scene as the host builds it, driven by the frame loop, with a few screens of the test's own.
    public class MenuTests
    {
        /// <summary>
        /// Records opens, closes and presses in the order they happen. Scene clears it, and tests
        /// compare its whole contents, so an extra or reordered entry fails them.
        /// </summary>
        static readonly List<string> log = new List<string>();

        // Records when the screen it sits in opens and closes.
        class Probe : MenuUpdatable
        {
            /// <summary>
            /// The screen id, set by Scene, so each log entry names its screen.
            /// </summary>
            public string id;

            public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
            {
                log.Add("open " + id);
            }

            public override void MenuClose()
            {
                log.Add("close " + id);
            }
        }

        /// <summary>
        /// The current scene's menu system, set by Scene or looked up after Host.Program.Start;
        /// every helper reads it.
        /// </summary>
        static MenuSystem sys;

        // A fresh player with no keys held and no controllers or key choice left from other tests.
        static void Fresh()
        {
            // These are static across tests, so a key left held or a controller left registered
            // would carry into the next test without these resets.
            Player.Reset();
            InputFeed.Reset();
            Controllers.ClearControllers();
            KeyboardController.controlKeysChosen = 0;
        }

        // The host's menu scene, with the data that the start registers, plus test screens: each has a probe and a flow
        // of Yes buttons at the given places.
        static void Scene(params (string id, bool popup, Vector2[] buttons)[] screens)
        {
            Fresh();
            // A new folder on each call, so options or saves written by another test are never
            // read back here; the "N" format gives the GUID as 32 hex digits without dashes.
            Player.PersistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            GameData.Register();
            MatchData.Register();
            // The options and their language read anew, as a new process reads them: another test leaves its own in use.
            OptionsSystem.ForceOptionsReload();
            log.Clear();
            var holder = new GameObject("TestPrefabs");
            // Inactive, so the blank screens built under it don't run as live objects; the menu
            // works on copies of them, which is why Bind and Present deal with the "(Clone)"
            // suffix.
            holder.SetActive(false);
            sys = MenuScene.Build();
            // Starts from the host's own list so the real screens stay loadable, and the test
            // screens are added after them.
            var loadables = new List<LoadMenuScreens.ScreenLoadable>(sys.screenLoader.screens);
            foreach (var (id, popup, buttons) in screens)
            {
                var screen = MenuScene.BlankScreen(holder, id, popup);
                var probe = screen.gameObject.AddComponent<Probe>();
                probe.id = id;
                var flow = MenuScene.Child(screen.gameObject, "Flow").AddComponent<MenuInputFlow>();
                screen.update.Add(probe);
                screen.update.Add(flow);
                for (int i = 0; i < buttons.Length; i++)
                {
                    // Items are named by index, A, B, C and so on, so tests refer to the second
                    // button as "B".
                    var item = MenuScene.Child(flow.gameObject, ((char)('A' + i)).ToString());
                    item.transform.localPosition = buttons[i];
                    var button = item.AddComponent<MenuButton>();
                    // Every button sends Yes and runs a MenuActionFunc; until Bind sets its Func,
                    // a press adds nothing to the log.
                    button.button = MenuAction.ActionButton.Yes;
                    button.act = item.AddComponent<MenuActionFunc>();
                    item.AddComponent<MenuAutoFlowItem>()._updatable = button;
                }
                // The resPath must equal the path registered on the next line, so loading
                // "Tests/a" yields the blank screen built here.
                loadables.Add(new LoadMenuScreens.ScreenLoadable { id = id, resPath = "Tests/" + id });
                Player.RegisterResource("Tests/" + id, screen);
            }
            sys.screenLoader.screens = loadables.ToArray();
            // Presses through the start screens, running frames, so every test that uses Scene
            // begins on the main menu.
            MenuKeys.PassTheStart(Press, Player.Frame);
        }

        // Makes each button of a created screen log its presses.
        static void Bind(MenuScreen screen)
        {
            foreach (var func in screen.GetComponentsInChildren<MenuActionFunc>())
            {
                // A copied screen is named like "a(Clone)", so button B on screen a logs "press
                // a.B".
                string name = screen.name.Replace("(Clone)", "") + "." + func.name;
                func.Func = _ => log.Add("press " + name);
            }
        }

        /// <summary>
        /// Checks done before each frame and runs at most 300 frames, then asserts it, so a menu
        /// that never gets there fails the test instead of hanging it.
        /// </summary>
        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++)
            {
                Player.Frame();
            }
            Assert.True(done());
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Player.Frame();
            }
        }

        /// <summary>
        /// Waits until the present screen is a copy of id and has finished opening. Matching id +
        /// "(" keeps "a" from matching a screen named "abc(Clone)". The lambda keeps the last
        /// screen it saw, and that is the one returned.
        /// </summary>
        static MenuScreen Present(string id)
        {
            MenuScreen screen = null;
            Until(() => (screen = sys.GetPresentScreen()) != null && screen.name.StartsWith(id + "(") && screen.CurrentState == MenuScreen.State.Present);
            return screen;
        }

        // A key press on the keyboard controller that TestMenu started: down for a frame, then up.
        static void Press(KeyCode key)
        {
            // Held for one frame so the press is seen, then two frames after release so the menu
            // acts on it before the next key.
            InputFeed.SetKey(key, true);
            Frames(1);
            InputFeed.SetKey(key, false);
            Frames(2);
        }

        // Moves the focus to the named item of the screen's flow with the arrow keys.
        static void Focus(MenuScreen screen, string item)
        {
            MenuKeys.Walk(screen, item, Press);
        }

        [Fact]
        public void HostStartOpensTheMainMenuAndQuitConfirmedEndsTheFrameLoop()
        {
            Fresh();
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            // Past the first screens, five times down from the first item to Quit, Yes; in the popup down to Confirm, Yes.
            var keys = new List<string>(MenuKeys.StartScript);
            foreach (var (frame, key) in new[] { (60, "DownArrow"), (63, "DownArrow"), (66, "DownArrow"), (69, "DownArrow"),
                (72, "DownArrow"), (75, "Space"), (120, "DownArrow"), (123, "Space") })
            {
                keys.Add(MenuKeys.StartFrames + frame + " " + key + " down");
                // The sums are integers before the string join, so with frame 60 this writes
                // StartFrames + 61, not the digits of StartFrames + 60 followed by "1".
                keys.Add(MenuKeys.StartFrames + frame + 1 + " " + key + " up");
            }
            var script = System.IO.Path.Combine(dir, "keys.txt");
            System.IO.File.WriteAllLines(script, keys);
            // Exit code 0, with a frame limit high enough that only the confirmed quit can end the
            // loop near the checked range.
            Assert.Equal(0, Host.Program.Run(new[] { "--frames", "1000", "--data", dir, "--keys", script }));
            // Ending between 124 and 200 frames past the start shows that the loop stopped soon
            // after the Confirm press at 123, not at the 1000-frame limit.
            Assert.InRange(Time.frameCount, MenuKeys.StartFrames + 124, MenuKeys.StartFrames + 200);
            Assert.Equal("mainmenu", UnityEngine.Object.FindObjectOfType<MenuSystem>().CurrentScreen());
        }

        // The program's start: the logo goes on by itself to the title, which shows its text, says its line and waits for
        // a key; then the save warning shows its text and goes on by itself to the main menu.
        [Fact]
        public void TheStartShowsTheLogoThenTheTitleUntilAKeyThenTheSaveWarningThenTheMainMenu()
        {
            Fresh();
            // Start builds the scene without running the loop, so the test runs each frame itself.
            Host.Program.Start();
            Player.Frame();
            sys = UnityEngine.Object.FindObjectOfType<MenuSystem>();
            Present("logos");
            MenuScreen title = Present("titlescreen");
            // The title text is the format filled with a single space.
            Assert.Equal(string.Format(Localization.titlescreen_info, " "), title.GetComponentInChildren<TMPro.TMP_Text>().text);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<GameVOSource>(), vo => vo.source.clip?.name == "title_screen");
            // Six hundred frames with no key leave the title in place, which shows it waits for
            // input.
            Frames(600);
            Assert.Same(title, sys.GetPresentScreen());
            Press(KeyCode.Space);
            Assert.Equal(Localization.save_warning_pc, Present("savewarning").GetComponentInChildren<TMPro.TMP_Text>().text);
            Present("mainmenu");
        }

        [Fact]
        public void QuitCancelledClosesThePopupAndKeepsTheMainMenu()
        {
            Scene();
            Focus(Present("mainmenu"), "Quit");
            Press(KeyCode.Space);
            Present("confirmationpopup");
            // The host test needs one Down to reach Confirm, so the popup's focus starts on the
            // other choice and this Space cancels.
            Press(KeyCode.Space);
            Present("mainmenu");
            Assert.False(sys.IsPopupActive());
            Assert.False(Player.QuitRequested);
        }

        [Fact]
        public void BattleMenuTimedSetsTheModeSetupAndGoesToCharacterSelect()
        {
            Scene();
            // Space on the main menu's first item opens the battle menu.
            Press(KeyCode.Space);
            Focus(Present("battlemenu"), "Timed");
            Press(KeyCode.Space);
            var select = Present("charselect");
            Assert.Equal(GameModeSetup.Mode.Timed, sys.sharedState.gameStartScript.modesetup.modeCfg.mode);
            Assert.Equal(CharacterSelectScreen.Mode.LocalBattle, sys.sharedState.retrieveCharacterSelectMode());
            // The header and the mode line with the time limit in minutes.
            Assert.Equal(("local_battle", "mode_timed", "mode_timed_condition_format 6"), (Shown(select, "Canvas/Header"), Shown(select, "Canvas/Mode"),
                Shown(select, "Canvas/ModeDetail")));
        }

        // The text that a screen's widget shows.
        static string Shown(MenuScreen screen, string path)
        {
            return screen.transform.Find(path).GetComponent<TMPro.TMP_Text>().text;
        }

        [Fact]
        public void RulesScreenShowsEachValueAsItChangesAndWritesItIntoTheSetup()
        {
            Scene();
            // The rules screen is opened directly, so the character select mode is stored first,
            // as choosing a mode would do.
            sys.sharedState.StoreCharacterSelectMode(CharacterSelectScreen.Mode.LocalBattle);
            sys.RequestSwitchScreen("battlerules");
            var rules = Present("battlerules");
            // Each row shows its value as it changes: a number, or the text of the value's name.
            foreach (var (row, before, after) in new[] { ("Stocks", "3", "4"), ("Score", "15", "16"), ("Ball", "rules_ball_type_0", "rules_ball_type_1"),
                ("Teams", "menu_off", "menu_on"), ("Mode", "mode_stock", "mode_timed") })
            {
                Focus(rules, row);
                Assert.Equal(before, Shown(rules, "Flow/" + row + "/Value"));
                Press(KeyCode.RightArrow);
                Assert.Equal(after, Shown(rules, "Flow/" + row + "/Value"));
            }
            Focus(rules, "Done");
            Press(KeyCode.Space);
            Present("mainmenu");
            Assert.Equal(4, sys.sharedState.gameStartScript.modesetup.modeCfg.stockLimit);
            Assert.True(sys.sharedState.gameStartScript.modesetup.modeCfg.teams);
            // Done writes the edits into the shared setup: ball type 1 reads back as Rugby, and
            // the score is the stepped 16.
            Assert.Equal((GameModeSetup.Mode.Timed, 16, GameModeSports.Ball.Rugby), (sys.sharedState.gameStartScript.modesetup.modeCfg.mode,
                sys.sharedState.gameStartScript.modesetup.modeCfg.sportsScoreLimit, sys.sharedState.gameStartScript.modesetup.modeCfg.sportsBallType));
        }

        [Fact]
        public void RulesShowJobResolvesWithTheEditedTimeAndItemRules()
        {
            Scene();
            sys.sharedState.StoreCharacterSelectMode(CharacterSelectScreen.Mode.LocalBattle);
            RulesScreen.Result? result = null;
            // The job resolves later, when the screen closes, so result is filled by the callback
            // and polled with Until.
            RulesScreen.Show(sys, GameModeSetup.ModeConfig.Default, GameModeSetup.ItemConfig.Default).Then(r => { result = r; });
            var rules = Present("battlerules");
            Focus(rules, "Time");
            Press(KeyCode.RightArrow);
            Assert.Equal("7", Shown(rules, "Flow/Time/Value"));
            Focus(Present("battlerules"), "Items");
            Press(KeyCode.Space);
            var items = Present("itemrules");
            Focus(items, "ToggleAll");
            // Toggle-all turns every item on, which the Helicopter check relies on.
            Press(KeyCode.Space);
            // The second item of the first row, right of the first, turned off again.
            var second = items.GetComponentsInChildren<ItemRulesListItem>()[1];
            MenuKeys.Walk(items, second.gameObject, Press);
            Press(KeyCode.Space);
            Focus(items, "Done");
            Press(KeyCode.Space);
            Focus(Present("battlerules"), "Done");
            Press(KeyCode.Space);
            Until(() => result.HasValue);
            Assert.True(result.Value.changed);
            // Time stepped from 6 to 7 minutes, stored as frames: 7 × 60 seconds × 60 frames is
            // 25200.
            Assert.Equal(7 * 60 * 60, result.Value.mode.timeFrames);
            Assert.True(result.Value.items.GetItem((int)GameModeSetup.Items.Helicopter));
            Assert.False(result.Value.items.GetItem((int)second.CurrItem.item));
            // Unlike the rules screen opened by switching, the job hands back its edits without
            // writing them into the shared setup, so the stock limit stays at its default.
            Assert.Equal(GameModeSetup.ModeConfig.Default.stockLimit, sys.sharedState.gameStartScript.modesetup.modeCfg.stockLimit);
        }

        [Fact]
        public void ErrorPopupShowsTheMessageAndIsDismissed()
        {
            Scene();
            ErrorPopup.DisplayError(sys, "game_error_none");
            var popup = Present("errorpopup");
            Assert.Equal("game_error_none", popup.GetComponentInChildren<TMPro.TMP_Text>().text);
            // The error variant is shown and the inform variant hidden.
            Assert.True(popup.transform.Find("Error").gameObject.activeSelf);
            Assert.False(popup.transform.Find("Inform").gameObject.activeSelf);
            Press(KeyCode.Space);
            Present("mainmenu");
            Assert.False(sys.IsPopupActive());
        }

        [Fact]
        public void SwitchesToAScreenAndBackClosingEachBeforeTheNextOpens()
        {
            Scene(("a", false, new Vector2[0]), ("b", false, new Vector2[0]));
            sys.RequestSwitchScreen("a");
            Present("a");
            sys.RequestSwitchScreen("b");
            Present("b");
            sys.RequestBack();
            Present("a");
            // Each screen closes before the next opens, and going back reopens a.
            Assert.Equal(new[] { "open a", "close a", "open b", "close b", "open a" }, log);
            Assert.Equal("a", sys.CurrentScreen());
        }

        // The scene's slime transition: switching to a screen that opens behind it plays the slime-out, creates the
        // screen when its clip is done, and plays the slime-in, whose clip ends the transition.
        [Fact]
        public void AScreenBehindTheSlimeTransitionOpensWhenTheSlimeOutIsDoneAndTheSlimeInFinishes()
        {
            Scene(("a", false, new Vector2[0]));
            // Scene appends the test screens, so the last loadable is a.
            int last = sys.screenLoader.screens.Length - 1;
            sys.screenLoader.screens[last].usesSlimeInTransition = true;
            sys.RequestSwitchScreen("a");
            Until(() => sys.PlayingSlimeOutTransition);
            Assert.True(sys.slimeTransition.GetCurrentAnimatorStateInfo(0).IsName("SlimeOut"));
            // Nothing has opened yet while the slime-out plays: the screen is only created once
            // its clip ends.
            Assert.Empty(log);
            Present("a");
            Assert.True(sys.slimeTransition.GetCurrentAnimatorStateInfo(0).IsName("SlimeIn"));
            Until(() => sys.FinishedSlimeTransition);
            Assert.False(sys.PlayingSlimeOutTransition);
            sys.RequestBack();
            Present("mainmenu");
            // The main menu has no probe, so only a's open and close appear.
            Assert.Equal(new[] { "open a", "close a" }, log);
        }

        [Fact]
        public void ControllerPressRunsTheFocusedButtonsAction()
        {
            Scene(("a", false, new[] { new Vector2(0, 0), new Vector2(200, 0) }));
            sys.RequestSwitchScreen("a", Bind);
            // Index 1 is button B at (200, 0).
            Present("a").GetComponentInChildren<MenuInputFlow>().SetFocus(1);
            Press(KeyCode.Space);
            Assert.Equal(new[] { "open a", "press a.B" }, log);
        }

        [Fact]
        public void FlowMovesFocusToTheNearestItemInThePressedDirection()
        {
            // A at (0,0), B at (400,0), C at (200,0), D at (0,-200). Right from A reaches C at
            // distance 200 before B at 400; down from C finds D, the only lower item; from D
            // nothing lies to the left, so the focus stays on D.
            Scene(("grid", false, new[] { new Vector2(0, 0), new Vector2(400, 0), new Vector2(200, 0), new Vector2(0, -200) }));
            sys.RequestSwitchScreen("grid");
            var flow = Present("grid").GetComponentInChildren<MenuInputFlow>();
            flow.SetFocus(0);
            Press(KeyCode.RightArrow);
            Assert.Equal("C", flow.GetCurrent().name);
            Press(KeyCode.DownArrow);
            Assert.Equal("D", flow.GetCurrent().name);
            Press(KeyCode.LeftArrow);
            Assert.Equal("D", flow.GetCurrent().name);
        }

        [Fact]
        public void PopupTakesTheInputAndGivesItBackWhenClosed()
        {
            Scene(("a", false, new[] { Vector2.zero }), ("p", true, new[] { Vector2.zero }));
            sys.RequestSwitchScreen("a", Bind);
            Present("a");
            sys.RequestPopupScreen("p", Bind);
            Present("p");
            // Only the popup's button gets this press; a's button stays silent.
            Press(KeyCode.Space);
            sys.RequestClosePopup();
            Until(() => log.Contains("close p"));
            // Two more frames after the close so the input is back with a before the next press.
            Frames(2);
            Press(KeyCode.Space);
            Assert.Equal(new[] { "open a", "open p", "press p.A", "close p", "press a.A" }, log);
        }

        [Fact]
        public void UnknownScreenIsRefusedWithAWarning()
        {
            Scene(("a", false, new Vector2[0]));
            var warnings = new List<string>();
            Application.LogCallback onLog = (text, stack, type) =>
            {
                if (type == LogType.Warning)
                {
                    warnings.Add(text);
                }
            };
            // Attached only for the two requests and removed in finally, so later tests aren't
            // logged into this list.
            Application.logMessageReceivedThreaded += onLog;
            try
            {
                sys.RequestSwitchScreen("nosuchscreen");
                sys.RequestPopupScreen("nosuchpopup");
                Frames(10);
            }
            finally
            {
                Application.logMessageReceivedThreaded -= onLog;
            }
            Assert.Contains("Screen not found: nosuchscreen", warnings);
            Assert.Contains("Screen not found: nosuchpopup", warnings);
            // A refused request leaves the current screen and still lets a valid one through
            // afterwards.
            Assert.Equal("mainmenu", sys.CurrentScreen());
            sys.RequestSwitchScreen("a");
            Present("a");
        }

        [Fact]
        public void PortraitTextureLoadsFromResourcesWhileItsHolderWaits()
        {
            // Only the player is reset; no menu scene is needed.
            Player.Reset();
            var tex = new Texture2D(4, 4);
            Player.RegisterResource("Portraits/p1", tex);
            var portrait = new GameObject("portrait").AddComponent<ResourceTextureMB>();
            portrait.ResourcePath = "Portraits/p1";
            // Still null right after the path is set, since loading takes frames.
            Assert.Null(portrait.ResTexture);
            Frames(3);
            Assert.Same(tex, portrait.ResTexture);
        }
    }
}
