/*
 * Drives a sink animation from how much weight stands in configured areas. Prepare sizes the
 * per-check arrays and caches data ids, so it has to run before the "duomad_sink" call reaches
 * Sink. Each Sink rebuilds the areas from their transform pairs and sums the crowd push weight of
 * grounded agents in each area. Then, for every check with a zero offset, it writes the weight to
 * agent data and eases a stored speed toward it, and that speed sets the named animation's
 * playback rate.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    public class DuoMadCC : CustomCallMB
    {
        [Serializable]
        public struct WeightCheck
        {
            public Transform a;

            public Transform b;

            public string weightDataId;

            public string animSpeedId;

            public string animId;

            /// <summary>
            /// Added to a check's own index to pick the weight slot its occupants count toward;
            /// only zero-offset checks write data and drive an animation.
            /// </summary>
            public int wv_offset;
        }

        [SerializeField]
        private WeightCheck[] checks;

        [SerializeField]
        private string sinkAccDataId;

        [SerializeField]
        private string sinkScaleDataId;

        private float sinkAcc;

        private float sinkScale;

        private AABB2D[] rects;

        private int[] weightData;

        private int[] speedData;

        private string[] anims;

        private int[] wv_offsets;

        private float[] weightValue;

        private string[] idarr;

        /// <summary>
        /// Arrays are allocated only when null, so they keep the length checks had on the first
        /// call. Data ids are filled only if the agent has data; animation ids are copied either
        /// way.
        /// </summary>
        public override void Prepare(GameAgent ga)
        {
            if (rects == null)
            {
                rects = new AABB2D[checks.Length];
            }
            if (weightData == null)
            {
                weightData = new int[checks.Length];
            }
            if (speedData == null)
            {
                speedData = new int[checks.Length];
            }
            if (anims == null)
            {
                anims = new string[checks.Length];
            }
            if (wv_offsets == null)
            {
                wv_offsets = new int[checks.Length];
            }
            if (weightValue == null)
            {
                weightValue = new float[checks.Length];
            }
            if (ga.TryGetData(out var ad))
            {
                sinkAcc = ad.GetFloat(ad.GetFloatId(sinkAccDataId));
                sinkScale = ad.GetFloat(ad.GetFloatId(sinkScaleDataId));
                for (int i = 0; i < checks.Length; i++)
                {
                    weightData[i] = ad.GetFloatId(checks[i].weightDataId);
                    speedData[i] = ad.GetFloatId(checks[i].animSpeedId);
                    wv_offsets[i] = checks[i].wv_offset;
                }
            }
            for (int j = 0; j < checks.Length; j++)
            {
                anims[j] = checks[j].animId;
            }
        }

        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[1]
                {
                "duomad_sink"
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            if (i == 0)
            {
                Sink(agent, context);
            }
        }

        private void Sink(GameAgent agent, GameInstance context)
        {
            for (int i = 0; i < checks.Length; i++)
            {
                WeightCheck weightCheck = checks[i];
                AABB2D aABB2D = AABB2D.Default;
                aABB2D.Include((Vector2)weightCheck.a.position, (Vector2)weightCheck.b.position);
                rects[i] = aABB2D;
                weightValue[i] = 0f;
            }
            int copiedAgents = context.CopiedAgents;
            for (int j = 0; j < copiedAgents; j++)
            {
                // Only agents that have movement, have collision and movement enabled and are
                // grounded add weight.
                if (!context.GetAgent(j).TryGetMovement(out var agentMovement) || agentMovement.liveconfig.disableCollision || agentMovement.liveconfig.disableMovement || !agentMovement.MovementState.grounded)
                {
                    continue;
                }
                Vector2 worldPos = agentMovement.MovementState.worldPos;
                for (int k = 0; k < rects.Length; k++)
                {
                    if (rects[k].Inside(worldPos))
                    {
                        // Each agent adds crowdPushWeight / 100 to every area it stands in: agents
                        // of weight 100 and 50 in area 0 give 1.5. A check with offset -1 sends
                        // its count to slot k-1.
                        weightValue[k + wv_offsets[k]] += agentMovement.liveconfig.crowdPushWeight * 0.01f;
                    }
                }
            }
            if (!agent.TryGetData(out var ad) || !agent.TryGetAnim(out var anim))
            {
                return;
            }
            for (int l = 0; l < weightData.Length; l++)
            {
                if (wv_offsets[l] != 0)
                {
                    continue;
                }
                ad.SetFloat(weightData[l], weightValue[l]);
                float num = ad.GetFloat(speedData[l]);
                GameAnimator.AnimPlaying cfg = default(GameAnimator.AnimPlaying);
                float num2 = 0f;
                int index = -1;
                // num2 keeps the unclamped frame for the rest test below; the clamped copy in cfg
                // is written back only when the animation was found.
                if (anim.ganim.TryGetAnimPlayingAndIndex(anims[l], out cfg, out index))
                {
                    num2 = cfg.atFrame;
                    cfg.atFrame = Mathf.Clamp(cfg.atFrame, 0f, anim.ganim.LengthFrames(anims[l]));
                }
                float num3 = weightValue[l];
                // With no weight the target becomes -1, so the speed heads negative and the
                // animation runs backward.
                if (num3 == 0f)
                {
                    num3 = -1f;
                }
                // Once nothing presses down and the animation is at or before frame 0, speed snaps
                // to 0 so it rests at the start instead of running further back.
                if (num3 <= 0f && num2 <= 0f)
                {
                    num3 = 0f;
                    num = 0f;
                }
                // Speed moves by at most sinkAcc * state_dt_f per call: with sinkAcc 2 and a step
                // of 0.5 it goes from 0 to 1 toward a target of 1.5.
                num = Mathf.MoveTowards(num, num3, sinkAcc * agent.state_dt_f);
                ad.SetFloat(speedData[l], num);
                if (index > -1)
                {
                    cfg.cfg.rate = num * sinkScale;
                    anim.ganim.SetAnimPlaying(index, cfg);
                }
            }
        }
    }
}
