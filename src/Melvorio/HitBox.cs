/*
 * Pools HitBox objects, each pairing a ColBox capsule with attack properties; GetObject resets a
 * pooled box's capsule and index and marks it active before handing it out.
 */
using Pool;
using UnityEngine;

namespace Melvorio
{
    public class HitBoxPool
    {
        public class HitboxMaker : ObjectGenerator<HitBox>
        {
            public override HitBox MakeObject()
            {
                return new HitBox();
            }
        }

        private static ObjectPool<HitBox> _pool;

        static HitBoxPool()
        {
            _pool = new ObjectPool<HitBox>(new HitboxMaker(), 128);
        }

        public static HitBox GetObject(int index = 0)
        {
            var ret = _pool.GetObject();
            ret.Reset(index);
            return ret;
        }

        public static void PutObject(HitBox o)
        {
            _pool.PutObject(o);
        }
    }
    public class HitBox
    {
        public int index;
        public bool activeHit;

        public ColBox cb = ColBox.Default;
        public AtkProp prop = new AtkProp();

        /// <summary>
        /// cb is a struct, so assignment copies the capsule; prop is copied into this box's own
        /// AtkProp rather than shared.
        /// </summary>
        public void CopyFrom(HitBox other)
        {
            cb = other.cb;
            index = other.index;
            activeHit = other.activeHit;
            prop.CopyFrom(other.prop);
        }

        public void Reset(int index = 0)
        {
            cb.Reset();
            this.index = index;
            activeHit = true;
        }

        public void UpdBBox()
        {
            cb.UpdBbox();
        }


        /// <summary>
        /// The multipliers are stored on prop before the capsule follows the bones.
        /// </summary>
        public void Update(GameAgentBones bones, float dmgmult = 1, float kbmult = 1)
        {
            prop.dmgmult = dmgmult;
            prop.kbmult = kbmult;
            cb.UpdateBox(bones);
        }
    }
}
