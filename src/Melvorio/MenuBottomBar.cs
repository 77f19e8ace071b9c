/*
 * Builds and animates the menu's bottom hint bar. SwitchedScreen gets one item per screen action
 * from a reusable pool, sets each item's button icon for the last used controller and its
 * localized label, and lays the items out right to left. UpdateBar is meant to be called every
 * frame; it slides the bar toward its shown or hidden position.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Melvorio
{
    public class MenuBottomBar : MonoBehaviour {

        public MenuButtonGraphics buttonGraphics;

        public MenuBottomBarItem itemprefab;
        /// <summary>
        /// Items will always start as child of this so size can be set.
        /// </summary>
        public Transform itemStart;
        public float padding;

        public Transform barParent;

        public Transform barIn;
        public Transform barOut;

        public float barMoveSpeed;
        public float barMovePart;


        /// <summary>
        /// Items in display order; index i matches display[i] in SwitchedScreen, including hidden
        /// ones.
        /// </summary>
        private List<MenuBottomBarItem> currentitems = new List<MenuBottomBarItem>();
        /// <summary>
        /// Items trimmed off currentitems wait here, inactive, to be reused before any new instance
        /// is made.
        /// </summary>
        private Stack<MenuBottomBarItem> itempool = new Stack<MenuBottomBarItem>();


        // The icon for each StandardMenuAction.MenuButton, in that enum's order.
        private static readonly MenuButtonGraphics.RequestButton[] requestButtons = {
            MenuButtonGraphics.RequestButton.yes, MenuButtonGraphics.RequestButton.no,
            MenuButtonGraphics.RequestButton.opt0, MenuButtonGraphics.RequestButton.opt1,
            MenuButtonGraphics.RequestButton.opt2, MenuButtonGraphics.RequestButton.opt3,
            MenuButtonGraphics.RequestButton.start, MenuButtonGraphics.RequestButton.none
        };

        /// <summary>
        /// Target state that SwitchedScreen sets; it is true when there is at least one action,
        /// even if all of them are hidden.
        /// </summary>
        private bool displayBar;
        /// <summary>
        /// True while the bar is at or moving toward the shown position; it becomes false only once
        /// the bar reaches barOut.
        /// </summary>
        private bool currentlyDisplayingBar;


        MenuBottomBarItem GetItem()
        {
            if (itempool.Count > 0) {
                return itempool.Pop();
            }

            return Instantiate(itemprefab, itemStart);
        }

        public void SwitchedScreen(MenuScreen.StandardMenuAction[] display)
        {
            // The list is grown or trimmed from the end to exactly display.Length, so items are
            // reused in place.
            int num = currentitems.Count;
            if (num != display.Length) {
                if (num < display.Length) {
                    for (; num < display.Length; num++) {
                        currentitems.Add(GetItem());
                    }
                } else {
                    while (num > display.Length) {
                        currentitems[num - 1].gameObject.SetActive(false);
                        itempool.Push(currentitems[num - 1]);
                        currentitems.RemoveAt(num - 1);
                        num--;
                    }
                }
            }

            displayBar = display.Length > 0;

            // Offsets accumulate leftward from itemStart. For widths 100 and 80 with padding 10,
            // the first item sits at x = -100 and the second at -190.
            var offset = Vector3.zero;
            for (int i = 0; i < display.Length; i++) {

                var d = display[i];
                var item = currentitems[i];

                item.gameObject.SetActive(!d.hide);
                if (!d.hide) {
                    var controller = MenuSystem.CurrentSystem.LastController;
                    // With no controller recorded yet, the item keeps its previous texture.
                    if (controller != null) {
                        item.SetTexture(buttonGraphics.GetButton(controller.type, requestButtons[(int)d.btn], controller.ControllerSubType()));
                    }
                    item.SetText(Localization.GetText(d.loc_name));
                    item.LayoutItem();
                    offset += Vector3.left * item.GetWidth();
                    item.transform.localPosition = offset;
                    offset += Vector3.left * padding;
                }

            }
        }


        public void UpdateBar()
        {
            // Runs while the target state changed or the bar is not yet at the target position, so
            // it does nothing once the bar has settled.
            if (displayBar != currentlyDisplayingBar || barParent.localPosition != (displayBar ? barIn : barOut).localPosition) {
                Vector3 aim, position;
                if (displayBar) {
                    aim = barIn.localPosition;
                    position = barParent.localPosition;
                    // The speed is the larger of distance × barMovePart and barMoveSpeed, in units
                    // per unscaled second. For a distance of 200, part 5 and speed 100, that is
                    // 1000/s, or about 16 units in a 0.016 s frame, so the bar slows near the end
                    // but never below barMoveSpeed.
                    position = Vector3.MoveTowards(position, aim, Mathf.Max((aim - position).magnitude * barMovePart, barMoveSpeed) * Time.unscaledDeltaTime);
                    barParent.localPosition = position;
                    // Counts as displayed only after the bar reaches barIn exactly, which
                    // MoveTowards guarantees on the final step.
                    currentlyDisplayingBar = aim == position;
                } else {
                    aim = barOut.localPosition;
                    position = barParent.localPosition;
                    position = Vector3.MoveTowards(position, aim, Mathf.Max((aim - position).magnitude * barMovePart, barMoveSpeed) * Time.unscaledDeltaTime);
                    barParent.localPosition = position;
                    // Stays true until the bar fully reaches barOut, so the hide animation keeps
                    // running until it arrives.
                    currentlyDisplayingBar = aim != position;
                }
                
            }
        }
    }
}
