/*
 * Slows the fall of every copied agent that overlaps one of the configured sink rectangles. Each
 * area rectangle is rebuilt from its two transforms on every call, so moved transforms take effect
 * at once. Agents are checked against every area in turn, so overlapping areas apply their slowing
 * one after another.
 */
using UnityEngine;

namespace Melvorio
{
    public class SinkAreaCC : CustomCallMB
    {
        string[] idarr = null;

        [System.Serializable]
        public struct SinkArea
        {
            public Transform a;
            public Transform b;

            public float minSinkSpeed;
            public float maxSpeedCorrectionPart;

            public bool refreshAirJump;

            /// <summary>
            /// Derived at runtime from a and b by UpdRect, not stored with the component.
            /// </summary>
            [System.NonSerialized]
            public AABB2D rect;

            public void UpdRect()
            {
                rect.Reset();
                rect.Include(a.position, b.position);
            }
        }

        [SerializeField] private SinkArea[] sinkareas;


        public override string[] GetIdArray()
        {
            if(idarr == null)
            {
                idarr = new string[]{
                    "sink_effect",
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
            case 0:
                SinkEffect(agent, context);
                    break;
            }
        }

        private void SinkEffect(GameAgent agent, GameInstance context)
        {
            int agentCount;
            for(int s = 0; s < sinkareas.Length; s++)
            {
                // The method is called through the array index so that it updates the stored
                // element; calling it on a copied struct would lose the rectangle.
                sinkareas[s].UpdRect();
            }

            agentCount = context.CopiedAgents;
            for (int i = 0; i < agentCount; i++)
            {
                var otherAgent = context.GetAgent(i);

                GameAgentMovement movement;
                // Only agents that are falling (negative y velocity) and have neither sinking nor
                // movement disabled are affected.
                if (otherAgent.TryGetMovement(out movement) && !movement.liveconfig.disableSink
                    && !movement.liveconfig.disableMovement && movement.moveVel.y < 0)
                {
                    var rect = AABB2D.Default;
                    rect.Include(movement.MovementState.currentQuad);

                    for (int s = 0; s < sinkareas.Length; s++)
                    {
                        var sink = sinkareas[s];
                        if(rect.Intersects(sink.rect))
                        {
                            // Acts only when the agent falls faster than minSinkSpeed.
                            if(movement.moveVel.y < sink.minSinkSpeed)
                            {
                                var vel = movement.moveVel;
                                // The step is the gap times maxSpeedCorrectionPart times the
                                // calling agent's dt. For example, y of -10, minSinkSpeed -2, part
                                // 0.5 and dt 1 give a step of 4, so y becomes -6. MoveTowards
                                // never goes past minSinkSpeed.
                                vel.y = Mathf.MoveTowards(vel.y, sink.minSinkSpeed,
                                            Mathf.Abs(sink.minSinkSpeed - vel.y) * sink.maxSpeedCorrectionPart * agent.state_dt_f);
                                movement.moveVel = vel;

                                GameAgentJumps jumps;
                                // Air jumps are reset only on a call that actually slowed the
                                // agent.
                                if (sink.refreshAirJump && otherAgent.TryGetJumps(out jumps))
                                {
                                    jumps.ResetAirJumps();
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
