/*
 * Separates crowding agents along x. DoCrowdPushing first snapshots each agent's PushData. For
 * each pair that is pushing, not grabbing each other, and within the summed push radii on both
 * axes, it asks PushA for each side's displacement. Displacements are merged per agent, clamped to
 * the agent's per-frame limit when it has movement config, and applied with AddPushMovement.
 */
using UnityEngine;

namespace Melvorio
{
    public class CrowdPush
    {
        public readonly struct PushData
        {
            public readonly bool CrowdPushing;
            public readonly bool fromLedge;
            public readonly int addedToContextOrder;
            public readonly Vector2 center;
            public readonly float CrowdPushRadius;
            public readonly float weight;
            public readonly float speed;
            public readonly bool edge;
            public readonly float move_dt_f;
            public PushData(bool crpu, bool fl, int co, Vector2 cen, float cpr, float w, float s, bool e, float mdt)
            {
                CrowdPushing = crpu;
                fromLedge = fl;
                addedToContextOrder = co;
                center = cen;
                CrowdPushRadius = cpr;
                weight = w;
                speed = s;
                edge = e;
                move_dt_f = mdt;
            }
        }

        private const int MaxPushAgents = 64;

        private PushData[] pd = new PushData[MaxPushAgents];
        private float[] totalPush = new float[MaxPushAgents];

        /// <summary>
        /// Gives a's x displacement from b. ret2 is carried motion: when b moves toward a, a takes
        /// b's step scaled by xfr. When a moves toward b, the share 1 - xfl of a's own step is
        /// cancelled, or all of it if b is on an edge. ret is the overlap push, skipped when a is
        /// on an edge and b is not. A non-zero ret2 replaces ret if its magnitude is larger.
        /// </summary>
        public float PushA(GameInstance context, PushData a, PushData b, float defaultSign, float radT)
        {
                float ret = 0;
                float ret2 = 0;
                float x = a.center.x;
                float x2 = b.center.x;
                bool edge, edge2;
                edge = a.edge;
                edge2 = b.edge;

                // When one agent comes from a ledge, the other's edge flag is ignored for this
                // pair.
                if (a.fromLedge) edge2 = false;
                if (b.fromLedge) edge = false;

                // xfr is b.weight / a.weight clamped to 0..1, or 1 when a's weight is zero or less
                // or b is on an edge; e.g. weights 2 and 1 give xfr 0.5 and xfl 1.
                float xfr = edge2 ? 1f : Mathf.Clamp01(a.weight <= 0 ? (1) : b.weight / a.weight);
                float xfl = edge ? 1f : Mathf.Clamp01(b.weight <= 0 ? (1) : a.weight / b.weight);

                if (x != x2)
                {
                    if (edge == false)//if this one isn't on the ledge
                    {
                        //if the other one is moving somewhat on the same vector as this one, move this one forward
                        if (b.speed != 0 && Mathf.Sign(x - x2) == Mathf.Sign(b.speed))
                        {
                            ret2 = b.speed * b.move_dt_f * xfr;
                        }
                    }
                    if (edge2)//if the other one is on the ledge
                    {
                        if (a.speed != 0 && Mathf.Sign(x2 - x) == Mathf.Sign(a.speed))
                        {
                            ret2 -= a.speed * a.move_dt_f;
                        }
                    }
                    else
                    {
                        if (a.speed != 0 && Mathf.Sign(x2 - x) == Mathf.Sign(a.speed))
                        {
                            ret2 -= a.speed * a.move_dt_f * (1f - xfl);
                        }
                    }
                }

                if (!edge || (edge && edge2))
                {
                    float halfRad = radT * .5f;

                    if (x == x2)
                    {
                        // Equal x gives no side to push toward, so defaultSign (-1 for the first
                        // agent of a pair, +1 for the second) splits them apart.
                        ret = defaultSign * halfRad * (ret2 != 0 ? 1 : .5f);
                    }
                    else if (edge2)//since the other one is on the edge, don't modify it further and push this one just full amt
                    {
                        // Example: radT 2, x 0 and x2 0.5 give halfRad 1 and dist |1 - 0.25| =
                        // 0.75, pushing a toward negative x.
                        var dist = Mathf.Abs(halfRad - Mathf.Abs(x - x2) * .5f);
                        ret = Mathf.Sign(x - x2) * dist * 1.5f * Mathf.Lerp(1, ret2 != 0 ? 1 : .5f, TelvatecEase.Evaluate(0, 1, dist / halfRad, TelvatecEase.Ease.ExpIn));
                    }
                    else
                    {
                        var dist = Mathf.Abs(halfRad - Mathf.Abs(x - x2) * .5f);
                        ret = Mathf.Sign(x - x2) * dist * (xfr + (1f - xfl)) * Mathf.Lerp(1, ret2 != 0 ? 1 : .5f, TelvatecEase.Evaluate(0, 1, dist / halfRad, TelvatecEase.Ease.ExpIn));
                    }
                }
                if (ret2 != 0)
                    ret = Mathf.Abs(ret2) > Mathf.Abs(ret) ? ret2 : ret;

                return ret;
        }

        public void DoCrowdPushing(GameInstance context, GameAgent[] agents)
        {
            // Pairs work from data read before any push is applied; only the first 64 agents take
            // part.
            for (int i = 0; i < agents.Length && i < MaxPushAgents; i++)
            {
                pd[i] = agents[i].GetCrowdPushData();
                totalPush[i] = 0;
            }
            for (int i =0; i < agents.Length && i < MaxPushAgents; i++)
            {
                var Adata = pd[i];
                if (!Adata.CrowdPushing)
                    continue;

                var ttPush = totalPush[i];

                // Starting j after i handles each pair once; b's share collects in totalPush[j]
                // and is applied on j's own turn.
                for (int j = i + 1; j < agents.Length && j < MaxPushAgents; j++)
                {
                    var Bdata = pd[j];
                    if (!Bdata.CrowdPushing)
                        continue;

                    if (context.grabindex.InGrabWithEachOther(Adata.addedToContextOrder, Bdata.addedToContextOrder))
                        continue;

                    float CrowdPushRadius = Adata.CrowdPushRadius + Bdata.CrowdPushRadius;
                    if (Mathf.Abs(Bdata.center.x - Adata.center.x) > CrowdPushRadius ||
                        Mathf.Abs(Bdata.center.y - Adata.center.y) > CrowdPushRadius)
                    {
                        continue;
                    }

                    var ret = PushA(context, Adata, Bdata, -1, CrowdPushRadius);
                    var ret2 = PushA(context, Bdata, Adata, 1, CrowdPushRadius);

                    // A push in the same direction replaces the total only if it is larger, while
                    // an opposite push moves the total toward it by at most its own size. Example:
                    // total 0.3 and push -0.2 give 0.1; total 0.1 and push 0.4 give 0.4; total 0.5
                    // and push 0.2 keep 0.5.
                    if (ret != 0)
                        ttPush = Mathf.Sign(ttPush) != Mathf.Sign(ret) || Mathf.Abs(ttPush) < Mathf.Abs(ret) ? Mathf.MoveTowards(ttPush, ret, Mathf.Abs(ret)) : ttPush;
                    if (ret2 != 0)
                    {
                        float bPush = totalPush[j];
                        totalPush[j] = Mathf.Sign(bPush) != Mathf.Sign(ret2) || Mathf.Abs(bPush) < Mathf.Abs(ret2) ? Mathf.MoveTowards(bPush, ret2, Mathf.Abs(ret2)) : bPush;
                    }
                }

                if (ttPush != 0)
                {
                    GameAgentMovement ma;
                    if (agents[i].TryGetMovement(out ma))
                        if (Mathf.Abs(ttPush) > ma.liveconfig.crowdPushMaxDistPerFrame)
                            ttPush = Mathf.Sign(ttPush) * ma.liveconfig.crowdPushMaxDistPerFrame;
                    agents[i].AddPushMovement(ttPush);
                }
            }
        }

    }
}
