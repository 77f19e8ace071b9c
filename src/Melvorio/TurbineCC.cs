/*
 * Blows agents behind the owner on the "turbine_blow" call. A box grown by 5 both ways around the
 * owner's position is shifted 5 against its facing and 3 down. It catches every other agent except
 * the one being grabbed, and each caught agent gets a push against the facing direction added to
 * slideX, smaller for heavier agents.
 */
using UnityEngine;

namespace Melvorio
{
    public class TurbineCC : CustomCallMB
    {
        private string[] idarr;

        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[1]
                {
                "turbine_blow"
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    Blow(agent, context);
                    break;
            }
        }

        private void Blow(GameAgent agent, GameInstance context)
        {
            int hash = agent.addedToContextOrder;
            int copiedAgents = context.CopiedAgents;
            AABB2D aABB2D = AABB2D.Default;
            aABB2D.Include((Vector2)agent.GetPosition());
            aABB2D.GrowH(5f);
            aABB2D.GrowV(5f);
            aABB2D.Move(new Vector2(agent.ForwardDir * -5f, -3f));
            context.grabindex.TryGetGrabbing(agent.addedToContextOrder, out var value);
            float num = agent.ForwardDir * -15f * GameRules.frame;
            for (int i = 0; i < copiedAgents; i++)
            {
                GameAgent agent2 = context.GetAgent(i);
                if (agent2.addedToContextOrder == hash || agent2.addedToContextOrder == value || !agent2.TryGetMovement(out var agentMovement) || !aABB2D.Inside((Vector2)agent2.GetCenter()))
                {
                    continue;
                }
                // Weight is floored at 100, so only heavier agents get a smaller push: weight 200
                // gets half of ForwardDir * -15 * GameRules.frame, and weight 50 gets the full
                // amount.
                float b = agent2.Weight;
                if (b < 100f)
                {
                    b = 100f;
                }
                float num2 = num * (100f / b);
                agentMovement.slideX += num2;
            }
        }
    }
}
