/*
 * A selectable menu item that, when its configured button is pressed, focuses each `onPressVis`
 * visual and then runs `act`. Selection can be turned off at runtime through `DisableSelection`.
 */
using UnityEngine;

namespace Melvorio
{
    public class MenuButton : MenuUpdatable
    {
        public bool DisableSelection { get; set; }
        public MenuAction.ActionButton button;
        public MenuAction act;

        public MenuFocusable[] onPressVis;

        public override bool IsSelectable()
        {
            return !DisableSelection;
        }

        public override bool ConsumeInput(MenuSystem.UpdContext upd, MenuInputEvent ev)
        {
            // `CheckButton` is called with `consume: true`. When `act` is null, the visuals still
            // get `OnFocus`, but the method returns false so the flow keeps treating the input as
            // unhandled.
            if (MenuAction.CheckButton(button, ev, consume: true))
            {
                for (int i = 0; i < onPressVis.Length; i++)
                {
                    onPressVis[i].OnFocus();
                }
                if(act != null)
                {
                    act.Happen(upd);
                    return true;
                }
            }
            return false;
        }

        public override void MenuVisUpdate(MenuSharedState sharedState)
        {
            base.MenuVisUpdate(sharedState);
        }
    }
}
