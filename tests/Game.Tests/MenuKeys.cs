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
    }
}
