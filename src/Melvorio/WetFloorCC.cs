/*
 * Makes the floor slippery around the owner on the "wetfloor_slip" call: every other grounded
 * agent whose world position is inside a box grown 5 horizontally and 3 vertically around the
 * owner's position has its floor friction capped.
 */
using UnityEngine;

namespace Melvorio
{
    public class WetFloorCC : CustomCallMB
    {
        private string[] idarr;

        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[1]
                {
                "wetfloor_slip"
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    Slip(agent, context);
                    break;
            }
        }

        private void Slip(GameAgent agent, GameInstance context)
        {
            int hash = agent.addedToContextOrder;
            int copiedAgents = context.CopiedAgents;
            AABB2D aABB2D = AABB2D.Default;
            aABB2D.Include((Vector2)agent.GetPosition());
            aABB2D.GrowH(5f);
            aABB2D.GrowV(3f);
            for (int i = 0; i < copiedAgents; i++)
            {
                GameAgent agent2 = context.GetAgent(i);
                if (agent2.addedToContextOrder != hash && agent2.TryGetMovement(out var agentMovement) && agentMovement.MovementState.grounded && aABB2D.Inside(agentMovement.MovementState.worldPos))
                {
                    // Friction is held to 0 to 0.01, so 0.5 becomes 0.01 and a negative value
                    // becomes 0; the result is written into liveconfig and not restored here.
                    agentMovement.liveconfig.floorFriction = Mathf.Clamp(agentMovement.liveconfig.floorFriction, 0f, 0.01f);
                }
            }
        }
    }
}
