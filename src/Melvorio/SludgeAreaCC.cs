/*
 * Pushes every copied agent that overlaps a sludge rectangle sideways. The call index picks which
 * area is used, so "sludge_effect_left" uses sludgeareas[0] and "sludge_effect_right" uses
 * sludgeareas[1]. The array therefore needs an entry at every index that is called.
 */
using UnityEngine;

namespace Melvorio
{
    public class SludgeAreaCC : CustomCallMB
    {

        [System.Serializable]
        public struct SludgeArea
        {
            public Transform SludgePointA;
            public Transform SludgePointB;
            /// <summary>
            /// Multiplied into the push, so its sign sets the side the agents are pushed toward.
            /// </summary>
            public float direction;
            public float sludgeSpeed;


            [System.NonSerialized]
            public AABB2D rect;

            public void UpdRect()
            {
                rect.Reset();
                rect.Include(SludgePointA.position, SludgePointB.position);
            }
        }

        [SerializeField] private SludgeArea[] sludgeareas;


        string[] idarr = null;

        public override string[] GetIdArray()
        {
            if(idarr == null)
            {
                idarr = new string[]{
                    "sludge_effect_left",
                    "sludge_effect_right",
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
            case 0:
                SludgeEffect(agent, context, i);
                        break;
            case 1:
                SludgeEffect(agent,context,i);
                        break;
            }
        }

        private void SludgeEffect(GameAgent agent, GameInstance context, int index)
        {
            int agentCount;
            // Only the selected area's rectangle is rebuilt, and it is updated in the array
            // itself, not in a copy.
            sludgeareas[index].UpdRect();

            agentCount = context.CopiedAgents;
            for (int i = 0; i < agentCount; i++)
            {
                var otherAgent = context.GetAgent(i);

                GameAgentMovement movement;
                // Unlike the sink effect, this does not check whether sinking is disabled or
                // whether the agent is falling.
                if (otherAgent.TryGetMovement(out movement) && !movement.liveconfig.disableMovement)
                {
                    var rect = AABB2D.Default;
                    rect.Include(movement.MovementState.currentQuad);

                    var sludge = sludgeareas[index];

                    if(rect.Intersects(sludge.rect))
                    {
                        // The push scales with the calling agent's dt. For example, dt 1,
                        // sludgeSpeed 3 and direction -1 give (-3, 0, 0).
                        movement.AddForcedMovement(Vector3.right * agent.state_dt_f * sludge.sludgeSpeed * sludge.direction);
                    }
                }
            }
        }
    }
}
