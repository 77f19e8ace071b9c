using System;
using System.Collections.Generic;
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
        static readonly List<string> log = new List<string>();

        // Records when the screen it sits in opens and closes.
        class Probe : MenuUpdatable
        {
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

        static MenuSystem sys;

        // The host's menu scene plus test screens: each has a probe and a flow of Yes buttons at the given places.
        static void Scene(params (string id, bool popup, Vector2[] buttons)[] screens)
        {
            Player.Reset();
            InputFeed.Reset();
            Controllers.ClearControllers();
            KeyboardController.controlKeysChosen = 0;
            log.Clear();
            var holder = new GameObject("TestPrefabs");
            holder.SetActive(false);
            sys = MenuScene.Build();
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
                    var item = MenuScene.Child(flow.gameObject, ((char)('A' + i)).ToString());
                    item.transform.localPosition = buttons[i];
                    var button = item.AddComponent<MenuButton>();
                    button.button = MenuAction.ActionButton.Yes;
                    button.act = item.AddComponent<MenuActionFunc>();
                    item.AddComponent<MenuAutoFlowItem>()._updatable = button;
                }
                loadables.Add(new LoadMenuScreens.ScreenLoadable { id = id, resPath = "Tests/" + id });
                Player.RegisterResource("Tests/" + id, screen);
            }
            sys.screenLoader.screens = loadables.ToArray();
            Until(() => sys.CurrentScreen() == "mainmenu");
        }

        // Makes each button of a created screen log its presses.
        static void Bind(MenuScreen screen)
        {
            foreach (var func in screen.GetComponentsInChildren<MenuActionFunc>())
            {
                string name = screen.name.Replace("(Clone)", "") + "." + func.name;
                func.Func = _ => log.Add("press " + name);
            }
        }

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

        static MenuScreen Present(string id)
        {
            MenuScreen screen = null;
            Until(() => (screen = sys.GetPresentScreen()) != null && screen.name.StartsWith(id + "(") && screen.CurrentState == MenuScreen.State.Present);
            return screen;
        }

        // A key press on the keyboard controller that TestMenu started: down for a frame, then up.
        static void Press(KeyCode key)
        {
            InputFeed.SetKey(key, true);
            Frames(1);
            InputFeed.SetKey(key, false);
            Frames(2);
        }

        [Fact]
        public void HostStartBuildsTheMenuSceneAndTestMenuOpensTheMainMenu()
        {
            Player.Reset();
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(0, Host.Program.Run(new[] { "--frames", "60", "--data", dir }));
            var menu = UnityEngine.Object.FindObjectOfType<MenuSystem>();
            Assert.Equal("mainmenu", menu.CurrentScreen());
            Assert.Equal(MenuScreen.State.Present, menu.GetPresentScreen().CurrentState);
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
            Assert.Equal(new[] { "open a", "close a", "open b", "close b", "open a" }, log);
            Assert.Equal("a", sys.CurrentScreen());
        }

        [Fact]
        public void ControllerPressRunsTheFocusedButtonsAction()
        {
            Scene(("a", false, new[] { new Vector2(0, 0), new Vector2(200, 0) }));
            sys.RequestSwitchScreen("a", Bind);
            Present("a").GetComponentInChildren<MenuInputFlow>().SetFocus(1);
            Press(KeyCode.Space);
            Assert.Equal(new[] { "open a", "press a.B" }, log);
        }

        [Fact]
        public void FlowMovesFocusToTheNearestItemInThePressedDirection()
        {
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
            Press(KeyCode.Space);
            sys.RequestClosePopup();
            Until(() => log.Contains("close p"));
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
            Assert.Equal("mainmenu", sys.CurrentScreen());
            sys.RequestSwitchScreen("a");
            Present("a");
        }

        [Fact]
        public void PortraitTextureLoadsFromResourcesWhileItsHolderWaits()
        {
            Player.Reset();
            var tex = new Texture2D(4, 4);
            Player.RegisterResource("Portraits/p1", tex);
            var portrait = new GameObject("portrait").AddComponent<ResourceTextureMB>();
            portrait.ResourcePath = "Portraits/p1";
            Assert.Null(portrait.ResTexture);
            Frames(3);
            Assert.Same(tex, portrait.ResTexture);
        }
    }
}
