/*
 * Chooses a movement target for an agent and stores it as two data floats. Prepare looks up the
 * two data ids and leaves them at -1 if the agent has no data. On "sun_navcheck", NavCheck builds
 * a zone from the lowest floor up to near the blast box top. Outside that zone the stored values
 * steer back toward its center; inside they are random.
 */
using UnityEngine;

namespace Melvorio
{
    public class SunCC : CustomCallMB
    {
        [SerializeField]
        private float speedX = 20f;

        [SerializeField]
        private float speedY = 10f;

        private int targetY = -1;

        [SerializeField]
        private string targetXid;

        [SerializeField]
        private string targetYid;

        private int targetX;

        private string[] idarr;

        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[1]
                {
                "sun_navcheck"
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            if (i == 0)
            {
                NavCheck(agent, context);
            }
        }

        public override void Prepare(GameAgent ga)
        {
            targetX = (targetY = -1);
            if (ga.TryGetData(out var ad))
            {
                targetX = ad.GetFloatId(targetXid);
                targetY = ad.GetFloatId(targetYid);
            }
        }

        private void NavCheck(GameAgent agent, GameInstance context)
        {
            Vector2 vector = (Vector2)agent.GetCenter();
            AABB2D blastBox = context.blastzones.GetBlastBox();
            Vector2 p = Vector2.up * context.stage.LowestFloorY();
            AABB2D aABB2D = AABB2D.Default;
            aABB2D.Include(p);
            // The zone starts at the lowest floor height at x = 0 and is widened with GrowH by
            // half the blast box width less 10 units.
            aABB2D.GrowH(blastBox.width * 0.5f - 10f);
            aABB2D.topl = aABB2D.topl + Vector2.up * (blastBox.topl.y - p.y - 10f);
            Vector2 zero = Vector2.zero;
            if (!aABB2D.Inside(vector))
            {
                // Each axis is clamped to its speed: an offset of (50, -4) with speeds 20 and 10
                // becomes (20, -4).
                zero = aABB2D.center - vector;
                if (Mathf.Abs(zero.x) > speedX)
                {
                    zero.x = Mathf.Sign(zero.x) * speedX;
                }
                if (Mathf.Abs(zero.y) > speedY)
                {
                    zero.y = Mathf.Sign(zero.y) * speedY;
                }
            }
            else
            {
                // Values come from the game instance's own random generator, each axis within plus
                // or minus its speed.
                zero.x = context.random.RangeFloat(0f - speedX, speedX);
                zero.y = context.random.RangeFloat(0f - speedY, speedY);
            }
            if (agent.TryGetData(out var ad))
            {
                ad.SetFloat(targetX, zero.x);
                ad.SetFloat(targetY, zero.y);
            }
        }
    }
}
