/*
 * Inspector asset holding two color tables: per-slot colors and per-team colors. GetSlotColor
 * picks one table depending on whether teams are active.
 */
using UnityEngine;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "UIColors", menuName = "ScriptableObjects/UIColorsData", order = 1)]
    public class UIColorsData : ScriptableObject
    {
        [SerializeField]
        private Color[] slotcolors;

        [SerializeField]
        private Color[] teamcolors;

        public Color GetSlotColor(int player)
        {
            return slotcolors[player];
        }

        public Color GetSlotColor(int player, int team, bool teamsActive)
        {
            // With teams on, player is ignored and team indexes teamcolors. Neither index is
            // range-checked.
            return teamsActive ? teamcolors[team] : GetSlotColor(player);
        }
    }
}
