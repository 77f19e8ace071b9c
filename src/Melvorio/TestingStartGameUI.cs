/*
 * Plays one clip from a legacy Animation through a GameAnimator when a game is prepared. The clip
 * is stepped and sampled once per UI update until a counter derived from the clip length reaches
 * zero.
 */
using UnityEngine;

namespace Melvorio
{
    public class TestingStartGameUI : GameUIObject
    {
        public Animation anim;
        public string animId;
        public float AnimScale;

        public GameAnimator ganim = new GameAnimator();

        public int framesDelay = 140;

        float animLength;
        float framesDelayCount;

        public override void Prepare(GameRunner gr, GameInstance game)
        {
            framesDelayCount = 0;

            if (anim)
            {
                ganim.anim = anim;
                // Counts updates as clip seconds times 60, divided by AnimScale. For example, a
                // 2-second clip with AnimScale 2 gives 2 * 60 / 2 = 60 updates.
                animLength = anim.GetClip(animId).length * 60f / AnimScale;
                AnimConfig config = new AnimConfig()
                {
                    rate = 1,
                    weight = 1,
                    wrap = WrapMode.ClampForever
                };
                // Sampling right after SetAnim poses the object on its first frame before any
                // update runs.
                ganim.SetAnim(animId, config, true);
                ganim.Sample();
            }
        }

        public override void UpdateUI()
        {
            // Without an anim, Prepare leaves animLength unchanged, so a fresh object steps
            // nothing.
            if (animLength > 0)
            {
                ganim.Upd(AnimScale);
                ganim.Sample();
            }
            else
            {
                return;
            }

            animLength--;
        }
    }
}
