/*
 * Mirrors a switch's focus into shared data. Each state update stores `menu_switch.CurrentFocus`
 * under `data_id`. On open, the switch can first be set from that stored value, or `defaultData`,
 * when `forceFocusFromDataOnOpen` is on.
 */
using UnityEngine;

namespace Melvorio
{
    public class MenuSwitchFocusToData : MenuUpdatable
    {
        public MenuUpdateSwitch menu_switch;
        public string data_id;
        public bool forceFocusFromDataOnOpen;
        public int defaultData;

        public override void MenuOpen(MenuSharedState sharedState)
        {
            if (forceFocusFromDataOnOpen)
            {
                menu_switch.SetFocus(sharedState.GetDataInt(data_id, defaultData), sharedState);
            }
        }

        public override void MenuStateUpdate(MenuSystem.UpdContext upd)
        {
            upd.sharedState.StoreDataInt(data_id, menu_switch.CurrentFocus);
        }
    }
}
