using System;
using System.Linq;
using Melvorio;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The focus of a screen's menu as a player moves it: with the arrow keys, never set in code.
    static class MenuKeys
    {
        // The item that has the focus: the current item of the screen's flow, or of the flow focused in it.
        internal static MenuUpdatable Focused(MenuScreen screen)
        {
            MenuUpdatable current = screen.GetComponentInChildren<MenuInputFlow>().GetCurrent();
            while (current is MenuInputFlow inner && inner.GetCurrent() != null)
            {
                current = inner.GetCurrent();
            }
            return current;
        }

        // Presses the arrow key toward the named item, from the item focused, until the named one has the focus.
        internal static void Walk(MenuScreen screen, string item, Action<KeyCode> press)
        {
            Walk(screen, screen.GetComponentsInChildren<MenuUpdatable>().First(u => u.name == item).gameObject, press);
        }

        internal static void Walk(MenuScreen screen, GameObject target, Action<KeyCode> press)
        {
            for (int i = 0; i < 20; i++)
            {
                MenuUpdatable current = Focused(screen);
                if (current != null && current.gameObject == target)
                {
                    return;
                }
                Vector3 way = current == null ? Vector3.down : target.transform.position - current.transform.position;
                press(Math.Abs(way.y) >= Math.Abs(way.x) ? (way.y > 0 ? KeyCode.UpArrow : KeyCode.DownArrow)
                    : (way.x > 0 ? KeyCode.RightArrow : KeyCode.LeftArrow));
            }
            Assert.Fail("the arrow keys don't reach " + target.name + "; the focus is on " + Focused(screen)?.name);
        }

        // The game's first screens as a player passes them, for every test that starts the program's menu scene: a key
        // pressed on the logo, the title and the save warning, each once it is there, then the main menu, whose menu
        // system it returns.
        internal static MenuSystem PassTheStart(Action<KeyCode> press, Action frame)
        {
            for (int i = 0; i < 600; i++)
            {
                MenuSystem sys = UnityEngine.Object.FindObjectOfType<MenuSystem>();
                MenuScreen screen = sys?.GetPresentScreen();
                if (screen != null && screen.CurrentState == MenuScreen.State.Present)
                {
                    if (sys.CurrentScreen() == "mainmenu")
                    {
                        return sys;
                    }
                    if (Host.MenuScene.StartScreens.Any(id => screen.name == id + "(Clone)"))
                    {
                        press(KeyCode.Space);
                        continue;
                    }
                }
                frame();
            }
            Assert.Fail("the start doesn't reach the main menu");
            return null;
        }

        // The same in a key script: Space on the logo, the title and the save warning; the main menu takes keys from the
        // frame StartFrames on.
        internal const int StartFrames = 60;
        internal static readonly string[] StartScript = { "20 Space down", "21 Space up", "40 Space down", "41 Space up", "60 Space down", "61 Space up" };
    }
}
