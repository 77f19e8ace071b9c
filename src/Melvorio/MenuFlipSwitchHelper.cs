/*
 * On open, writes the current value under `data_id` back to shared state, so the key exists with
 * `defaultData` when it was absent. It then gives the same key and default to `toggle` and
 * `dataVis` so they share one value.
 */
using UnityEngine;

namespace Melvorio
{
    public class MenuFlipSwitchHelper : MenuUpdatable
    {
        public string data_id;
        public int defaultData;
        public ToggleSharedStateData toggle;
        public MenuDataToSwitchFocus dataVis;

        public override void MenuOpen(MenuSharedState sharedState)
        {
            sharedState.StoreDataInt(data_id, sharedState.GetDataInt(data_id, defaultData));
            toggle.data_id = data_id;
            toggle.defaultData = defaultData;
            dataVis.data_id = data_id;
            dataVis.defaultData = defaultData;
        }
    }
}
