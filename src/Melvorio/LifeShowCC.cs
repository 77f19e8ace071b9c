/*
 * Pushes agents out of active rectangular zones. Prepare caches each zone's data id. On the
 * "life_update" call, UpdSlime marks a zone active when its data value is above zero, rebuilds
 * only the active zones' rectangles and returns early if none is active. It then checks every
 * copied agent with movement enabled against the zones, and the first active zone holding its
 * center pushes it sideways if it is grounded or down if it is airborne.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    public class LifeShowCC : CustomCallMB
    {
        [Serializable]
        public struct SlimeRect
        {
            public string activeDataId;

            public Transform rect_a;

            public Transform rect_b;

            /// <summary>
            /// Runtime-only fields, filled by Setup, UpdateRect and UpdSlime rather than by the
            /// inspector.
            /// </summary>
            [NonSerialized]
            public AABB2D rect;

            [NonSerialized]
            public int activeData;

            [NonSerialized]
            public bool isActive;

            public void Setup(GameAgentData data)
            {
                activeData = data.GetFloatId(activeDataId);
            }

            public void UpdateRect()
            {
                rect = AABB2D.Default;
                rect.Include((Vector2)rect_a.position, (Vector2)rect_b.position);
            }
        }

        private string[] idarr;

        public float pushDownForce;

        public float pushSideForce;

        [SerializeField]
        private SlimeRect[] slimeRects;

        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[1]
                {
                "life_update"
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    UpdSlime(agent, context);
                    break;
            }
        }

        public override void Prepare(GameAgent ga)
        {
            if (ga.TryGetData(out var ad))
            {
                for (int i = 0; i < slimeRects.Length; i++)
                {
                    slimeRects[i].Setup(ad);
                }
            }
        }

        private void UpdSlime(GameAgent agent, GameInstance context)
        {
            int num = 0;
            if (agent.TryGetData(out var ad))
            {
                for (int i = 0; i < slimeRects.Length; i++)
                {
                    // A ref is needed because SlimeRect is a struct: writing isActive and rect
                    // through a copy would leave the array unchanged.
                    ref SlimeRect reference = ref slimeRects[i];
                    if (ad.GetFloat(reference.activeData) > 0f)
                    {
                        reference.isActive = true;
                        reference.UpdateRect();
                        num++;
                    }
                    else
                    {
                        reference.isActive = false;
                    }
                }
            }
            if (num == 0)
            {
                return;
            }
            int copiedAgents = context.CopiedAgents;
            for (int j = 0; j < copiedAgents; j++)
            {
                GameAgent agent2 = context.GetAgent(j);
                if (!agent2.TryGetMovement(out var agentMovement) || agentMovement.liveconfig.disableMovement)
                {
                    continue;
                }
                // Forces use the owning agent's time step, not the pushed agent's.
                float state_dt_f = agent.state_dt_f;
                for (int k = 0; k < slimeRects.Length; k++)
                {
                    SlimeRect slimeRect = slimeRects[k];
                    Vector2 vector = (Vector2)agent2.GetCenter();
                    if (slimeRect.isActive && slimeRect.rect.Inside(vector))
                    {
                        if (agentMovement.MovementState.grounded)
                        {
                            // Grounded agents go away from the zone's center: right when their x
                            // is greater, left otherwise, including exactly at the center.
                            // leaveEdges and a zero leaveEdgeRestrict are set in the same step.
                            agentMovement.AddForcedMovement(pushSideForce * state_dt_f * ((vector.x > slimeRect.rect.center.x) ? Vector2.right : (-Vector2.right)));
                            agentMovement.MovementState.config.leaveEdges = true;
                            agentMovement.MovementState.config.leaveEdgeRestrict = 0f;
                        }
                        else
                        {
                            agentMovement.AddForcedMovement(pushDownForce * state_dt_f * Vector2.down);
                        }
                        // Only the first matching active zone acts, so overlapping zones never
                        // stack their push.
                        break;
                    }
                }
            }
        }
    }
}
