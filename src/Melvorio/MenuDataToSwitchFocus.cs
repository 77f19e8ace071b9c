/*
 * On open, and again on any frame where the shared data is flagged as changed, reads the integer
 * stored under `data_id` (or `defaultData`) and makes it the focused entry of `menu_switch`.
 */
using UnityEngine;

namespace Melvorio
{
    public class MenuDataToSwitchFocus : MenuUpdatable
    {
        public string data_id;
        public int defaultData;
        public MenuUpdateSwitch menu_switch;

        public override void MenuOpen(MenuSharedState sharedState)
        {
            menu_switch.SetFocus(sharedState.GetDataInt(data_id, defaultData), sharedState);
        }

        public override void MenuStateUpdate(MenuSystem.UpdContext upd)
        {
            if (upd.sharedState.DataChanged)
            {
                menu_switch.SetFocus(upd.sharedState.GetDataInt(data_id, defaultData), upd.sharedState);
            }
        }
    }
}
