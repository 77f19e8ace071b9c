/*
 * Stores an initial dash direction for the calling agent, read from the controls input buffer.
 * GetIdArray exposes one id, and CallIndex runs the method at that id's position, so index 0 is
 * "airdash_FindFirstDir". The result goes into scratch slots 0 and 1 of the agent's data.
 */
using UnityEngine;

namespace Melvorio
{
    public class AirDashCC : CustomCallMB
    {
        string[] idarr = null;

        public override string[] GetIdArray()
        {
            if(idarr == null)
            {
                // Built once and cached, so every caller gets the same array instance.
                idarr = new string[]{
                    "airdash_FindFirstDir",
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
            case 0:
                FindFirstDir(agent, context);
                        break;
            }
        }

        private void FindFirstDir(GameAgent agent, GameInstance context)
        {

            GameAgentData data;
            if(agent.TryGetData(out data))
            {
                // Both slots are zeroed first, so they read (0, 0) when the agent has no controls
                // or no buffered entry has a direction.
                data.SetScratch(0,0);
                data.SetScratch(1,0);

                GameAgentControls controls;
                if(agent.TryGetControls(out controls))
                {
                    var buffer = controls.LastBuffer;
                    // The scan stops at the first entry in buffer order whose direction is
                    // non-zero.
                    for(int i = 0; i < buffer.Length; i++)
                    {
                        if(buffer[i].state.ControlDir != Vector2.zero)
                        {
                            data.SetScratch(0, buffer[i].state.Horizontal);
                            data.SetScratch(1, buffer[i].state.Vertical);
                            break;
                        }
                    }
                }

            }

        }
    }
}
