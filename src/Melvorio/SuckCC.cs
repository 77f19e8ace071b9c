/*
 * Pulls other agents toward a point near the owning agent on the "suck_active" call. Each agent
 * other than the owner, compared by addedToContextOrder, that has movement enabled and lies
 * between the two radii of the pull center gets a forced movement toward it, stronger the closer
 * it is.
 */
using UnityEngine;

namespace Melvorio
{
    public class SuckCC : CustomCallMB
    {
        [SerializeField]
        private float suckMinRadius = 5f;

        [SerializeField]
        private float suckMaxRadius = 25f;

        [SerializeField]
        private float suckStrength = 30f;

        private string[] idarr;

        [SerializeField]
        private Vector2 suckOffset;

        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[1]
                {
                "suck_active"
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    SuckUpAgents(agent, context);
                    break;
            }
        }

        private void SuckUpAgents(GameAgent agent, GameInstance context)
        {
            AABB2D pullBox = AABB2D.Default;
            Vector2 pullCenter = (Vector2)agent.GetCenter() + suckOffset;
            // The box is the square of half-size suckMaxRadius around the pull center, a cheap
            // pre-test before the exact distance check below.
            Vector2 halfSize = Vector2.one * suckMaxRadius;
            pullBox.Include(pullCenter + halfSize, pullCenter - halfSize);
            int copiedAgents = context.CopiedAgents;
            for (int j = 0; j < copiedAgents; j++)
            {
                GameAgent other = context.GetAgent(j);
                if (other.addedToContextOrder != agent.addedToContextOrder && other.TryGetMovement(out var agentMovement) && !agentMovement.liveconfig.disableMovement)
                {
                    Vector2 otherCenter = (Vector2)other.GetCenter();
                    if (pullBox.Inside(otherCenter))
                    {
                        Vector2 toCenter = pullCenter - otherCenter;
                        float distance = toCenter.magnitude;
                        // Both bounds are strict, so agents within suckMinRadius or exactly on
                        // either radius are left alone. While suckMinRadius is not negative, a
                        // zero-length direction is never normalized.
                        if (distance < suckMaxRadius && distance > suckMinRadius)
                        {
                            // Strength falls linearly from suckStrength at the minimum radius to 0
                            // at the maximum: with 5, 25 and 30, an agent 15 away gets InverseLerp
                            // 0.5 and a strength of 15.
                            float strength = Mathf.Lerp(0f, suckStrength, Mathf.InverseLerp(suckMaxRadius, suckMinRadius, distance));
                            // Scaled by GameRules.frame and by the pulled agent's own state_dt.
                            Vector2 force = toCenter.normalized * strength * GameRules.frame * other.state_dt;
                            agentMovement.AddForcedMovement(force);
                        }
                    }
                }
            }
        }
    }
}
