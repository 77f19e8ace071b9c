/*
 * Keeps one static pool of HurtBox objects shared by all callers, built once by the static
 * constructor with the value 128.
 */
using UnityEngine;
using Pool;

namespace Melvorio{
    public class HurtBoxPool
    {
        public class HurtboxMaker:ObjectGenerator<HurtBox>{
            public override HurtBox MakeObject()
            {
                return new HurtBox();
            }
        }


        static HurtBoxPool(){
            _pool=new ObjectPool<HurtBox>(new HurtboxMaker(),128);
        }
        static ObjectPool<HurtBox> _pool;

        /// <summary>
        /// Boxes are reset when taken out rather than when returned, so PutObject may receive a box
        /// in any state.
        /// </summary>
        public static HurtBox GetObject(int index=0){
            HurtBox p = _pool.GetObject();
            p.Reset(index);
            return p;
        }
        public static void PutObject(HurtBox o){
            _pool.PutObject(o);
        }

        
    }
}
