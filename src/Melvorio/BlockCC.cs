/*
 * Records on the agent's combat component how far back in the input buffer the defend button went
 * down. The single id "block_setuptimingframes" maps to call index 0.
 */
using UnityEngine;

namespace Melvorio
{
    public class BlockCC : CustomCallMB
    {
        string[] idarr = null;

        public override string[] GetIdArray()
        {
            if(idarr == null)
            {
                idarr = new string[]{
                    "block_setuptimingframes",
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
            case 0:
                SetupTimingFrames(agent, context);
                        break;
            }
        }

        private void SetupTimingFrames(GameAgent agent, GameInstance context)
        {
            GameAgentCombat combat;
            GameAgentControls controls;
            if(agent.TryGetCombat(out combat) && agent.TryGetControls(out controls))
            {
                // Starts at -1 and is incremented before each check, so it ends as the index of
                // the first DOWN entry. For example, DOWN at index 2 gives 2. With no DOWN entry
                // it ends at Length - 1, and with an empty buffer it stays -1.
                int framesBefore = -1;
                var buffer = controls.LastBuffer;
                for(int i = 0; i < buffer.Length; i++)
                {
                    framesBefore++;
                    if(buffer[i].state.defend == GameInputState.btnState.DOWN)
                    {
                        break;
                    }
                }
                combat.blockTimingFrames = framesBefore;
            }
        }
    }
}
