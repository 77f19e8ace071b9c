/*
 * Checks whether an agent may wall-jump and leaves the answer in the agent's data scratch slots.
 * Slot 0 is 1 when the jump is allowed. Slot 1 is -1 for the right wall and 1 for the left.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Melvorio
{
    public class WallJumpCC : CustomCallMB
    {
        string[] idarr;
        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[]{
                    "walljump_CheckWallJump",
                    
                };
            }
            return idarr;
        }
        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                default:
                    break;

                case 0:
                    CheckWallJump(agent, context);
                    break;
                
            }
        }
        void CheckWallJump(GameAgent agent, GameInstance context)
        {
            GameAgentData gad;
            if (agent.TryGetData(out gad))
            {
                // Both slots are cleared first, so a missing part, an empty input buffer or no
                // matching wall leaves them at 0 and 0.
                gad.SetScratch(0, 0f);
                gad.SetScratch(1, 0f);

                GameAgentControls gac;
                GameAgentMovement gam;
                if (
                    agent.TryGetControls(out gac) &&
                    agent.TryGetMovement(out gam)
                )
                {
                    var buffer = gac.LastBuffer;
                    if (buffer.Length > 0)
                    {
                        float hori = buffer[0].state.Horizontal;

                        // The input must push into the wall being touched. Touching the right wall
                        // with Horizontal 0.7 gives slots 1 and -1, while Horizontal 0 gives
                        // nothing. The right wall is tested first and returns, so it wins when
                        // both walls are touched.
                        if (gam.MovementState.walls.touchRight && hori > 0f)
                        {
                            gad.SetScratch(0, 1f);
                            gad.SetScratch(1, -1f);
                            return;
                        }
                        // A left wall with leftward input mirrors the result, giving a slot 1
                        // value of +1.
                        if (gam.MovementState.walls.touchLeft && hori < 0f)
                        {
                            gad.SetScratch(0, 1f);
                            gad.SetScratch(1, 1f);
                            return;
                        }
                    }
                    
                }
            }
        }
    }
}
