/*
 * Holds several button-to-action pairs on one menu item. Input is offered to each pair in array
 * order, and the first whose button matches consumes the press. That pair focuses its `onPressVis`
 * visuals and runs its action. Visual updates are passed to each pair after the base update.
 */
using UnityEngine;

namespace Melvorio
{
    public class MenuMultiButton : MenuUpdatable
    {
        [System.Serializable]
        public struct ButtonAction
        {
            public MenuAction.ActionButton button;
            public MenuAction act;
            public MenuFocusable[] onPressVis;

            /// <summary>
            /// Returns true once the button matches; the visuals are focused before the action
            /// runs.
            /// </summary>
            public bool UpdateState(MenuSystem.UpdContext upd, MenuInputEvent ev)
            {
                if (MenuAction.CheckButton(button, ev, consume: true))
                {
                    for (int i = 0; i < onPressVis.Length; i++)
                    {
                        onPressVis[i].OnFocus();
                    }
                    act.Happen(upd);
                    return true;
                }
                return false;
            }

            public void MenuVisUpdate(MenuSharedState sharedState)
            {

            }
        }

        /// <summary>
        /// Array order is priority: an earlier entry matching the same button shadows later ones.
        /// </summary>
        public ButtonAction[] onPress;

        public override bool ConsumeInput(MenuSystem.UpdContext upd, MenuInputEvent ev)
        {
            for (int i = 0; i < onPress.Length; i++)
            {
                if (onPress[i].UpdateState(upd, ev))
                {
                    return true;
                }
            }
            return false;
        }

        public override void MenuVisUpdate(MenuSharedState sharedState)
        {
            base.MenuVisUpdate(sharedState);
            for (int i = 0; i < onPress.Length; i++)
            {
                onPress[i].MenuVisUpdate(sharedState);
            }
        }
    }
}
