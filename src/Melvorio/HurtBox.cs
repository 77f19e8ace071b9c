/*
 * Holds one hurtbox, meaning its collision shape, its vulnerability type and its armor values; it
 * is reset for reuse from a pool and refreshed from the agent's bones on each update.
 */
using UnityEngine;


namespace Melvorio{
    public class HurtBox
    {
        public enum HurtType {
            Normal,
            Invincible,
            Intangible,
            Block,
            GrabbedOnly
        };
        public HurtType type;        
        public int launcharmor;
        public int armorbonus;
        public int knockbackarmor;


        /// <summary>
        /// A negative launcharmor is returned alone and ignores armorbonus; otherwise the two are
        /// added, so 2 and 1 give 3, while -1 with a bonus of 5 gives -1.
        /// </summary>
        public int TotalArmor{get{
            if(launcharmor<0)return launcharmor;
            return launcharmor+armorbonus;
        }}

        public int index;
        public ColBox cb = ColBox.Default;
        /// <summary>
        /// Restores the defaults so a recycled box keeps nothing from its last use.
        /// </summary>
        public void Reset(int index=0){
            cb.Reset();
            type=HurtType.Normal;
            launcharmor = 0;
            armorbonus=0;
            knockbackarmor = 0;
            this.index=index;
        }
        //set this hurtbox as a copy of other hurtbox

        public void CopyFrom(HurtBox other){
            this.type = other.type;
            this.launcharmor = other.launcharmor;
            this.armorbonus=other.armorbonus;
            this.knockbackarmor = other.knockbackarmor;
            this.cb=other.cb;
            this.index=other.index;
        }

        public void UpdBBox(){
            cb.UpdBbox();
        }
        
        
        /// <summary>
        /// armorbonus is overwritten, not added to, so a call that omits a_bonus clears any earlier
        /// bonus.
        /// </summary>
        public void Update(GameAgentBones bones, int a_bonus = 0 )
        {
            armorbonus = a_bonus;
            cb.UpdateBox(bones);
        }
        

    }
}
