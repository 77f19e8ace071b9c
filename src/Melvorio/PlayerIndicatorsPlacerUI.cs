/*
 * Keeps up to four indicators floating over their characters. Prepare records each slot's agent
 * addedToContextOrder and sets the matching indicator's color and label. UpdateUI then re-finds
 * each agent by that number, projects a point above it through the game camera into UI space, and
 * clamps it inside indicatorLimit. It hides the indicator while the agent's CPU help reports Dead.
 * DestroyCleanUp drops the game reference, which makes UpdateUI do nothing.
 */
using UnityEngine;

namespace Melvorio
{
    public class PlayerIndicatorsPlacerUI : GameUIObject
    {
        /// <summary>
        /// Indexed by player slot, so it needs at least four entries; both loops index up to 3.
        /// </summary>
        public PlayerIndicatorUI[] indicators;

        [SerializeField]
        private UIColorsData uicolors;

        /// <summary>
        /// Half-extents, in the indicators' local space, of the box each indicator is kept inside.
        /// </summary>
        public Vector2 indicatorLimit;

        private GameInstance gi;
        private GameRunner gr;

        /// <summary>
        /// Holds each slot's agent addedToContextOrder, or -1 when the slot has no agent; UpdateUI
        /// skips -1 slots.
        /// </summary>
        private int[] players = new int[4] { -1, -1, -1, -1 };
        public override void Prepare(GameRunner gr, GameInstance game)
        {
            this.gr = gr;
            gi = game;
            
            // Resetting here keeps slots from an earlier Prepare from pointing at agents of the
            // new game.
            players[0] = players[1] = players[2] = players[3] = -1;

            for (int i = 0; i < 4; ++i)
            {
                // Every indicator starts hidden; UpdateUI shows a tracked one on its next pass.
                indicators[i].SetVisible(false);
                if (game.GetAgentFromPlayerIndex(i, out GameAgent ga))
                {
                    players[i] = ga.addedToContextOrder;

                    if (gr.Setup.TryGetPlayer(i, out GameSetup.PlayerSetting player))
                    {
                        if (ga.TryGetControls(out GameAgentControls gac))
                        {
                            // In team mode this returns the team color. The block below then
                            // replaces it with one fixed HTML color if it equals team 0's color,
                            // and with a second fixed color for every other team.
                            Color ucolor = uicolors.GetSlotColor(i, player.onTeam, gr.SpawnedMode.teams);
                            if (gr.SpawnedMode.teams)
                            {
                                if (ucolor == uicolors.GetSlotColor(0, 0, true))
                                {
                                    ColorUtility.TryParseHtmlString("#FF5D67", out ucolor);
                                }
                                else
                                {
                                    ColorUtility.TryParseHtmlString("#538BF8", out ucolor);
                                }
                            }
                            // Any controller type other than CPU is labelled as a human player.
                            indicators[i].SetPlayer(gac.controller.type != GameController.ctrlType.CPU, player, ucolor);
                        }
                    }
                }
            }
        }

        public override void DestroyCleanUp()
        {
            gi = null;
        }
        public override void UpdateUI()
        {
            if (gi != null)
            {
                for (int i = 0; i < 4; ++i)
                {
                    // The agent is looked up by its added order each frame rather than by slot.
                    int gid = players[i];
                    if (gid > -1)
                    {
                        if (gi.GetAgentFromOrderAdded(gid, out GameAgent ga))
                        {
                            Vector2 pos = ga.GetCenter();
                            // The anchor sits 1.5 world units above the centre plus the agent's
                            // centre height.
                            pos.y += ga.GetCenterHeight() + 1.5f;
                            indicators[i].transform.position = gr.GetUIWorldPos(gi.camerasystem.GetCamera().WorldToScreenPoint(pos));

                            // Clamping works in local coordinates after the world placement, and z
                            // is zeroed to keep the indicator on the canvas plane. For example,
                            // with indicatorLimit.x at 800, a local x of 950 becomes 800 and -950
                            // becomes -800.
                            Vector3 localPos = indicators[i].transform.localPosition;
                            localPos.z = 0;
                            if (localPos.x > indicatorLimit.x)
                            {
                                localPos.x = indicatorLimit.x;
                            }
                            else if (localPos.x < -indicatorLimit.x)
                            {
                                localPos.x = -indicatorLimit.x;
                            }
                            if (localPos.y > indicatorLimit.y)
                            {
                                localPos.y = indicatorLimit.y;
                            }
                            else if (localPos.y < -indicatorLimit.y)
                            {
                                localPos.y = -indicatorLimit.y;
                            }

                            indicators[i].transform.localPosition = localPos;
                            bool visible = true;
                            // Only agents with a CPU component whose help.Dead is set are hidden;
                            // every other tracked agent is shown.
                            if (ga.TryGetCPU(out GameAgentCPU cpu))
                            {
                                if (cpu.help.Dead)
                                {
                                    visible = false;
                                }
                            }

                            indicators[i].SetVisible(visible);
                        }
                    }
                }
            }
        }
    }
}
