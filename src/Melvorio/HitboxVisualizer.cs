/*
 * Draws debug shapes over game agents: attack hitboxes, hurtboxes and movement bounds as pooled
 * capsule and rectangle visuals, plus text labels for each agent. Prepare builds three object
 * pools whose makers create hidden prefab instances under the shared parent, and it must run
 * before Visualize or VisualizeText take anything from them. Each call walks the agents and reuses
 * visuals already held in the lists by a running index. It takes new visuals from the pools only
 * when the lists run short, and afterwards it hides the surplus. Clearing the visualize flag or
 * passing no agents sends every held shape back to its pool, and visualizeText does the same for
 * labels.
 */
using Pool;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melvorio{
    [System.Serializable]
    public class HitboxVisualizer
    {
        /// <summary>
        /// Pool maker that instantiates the hitbox prefab under parent and hides it at once, so a
        /// new visual shows nothing until it is positioned and enabled; the rect and text makers
        /// below follow the same pattern.
        /// </summary>
        public class HitboxVisualMaker:ObjectGenerator<HitboxVisual>{
            public Transform parent;
            public HitboxVisual hv_prefab;

            public HitboxVisualMaker(Transform p,HitboxVisual h){
                this.parent=p;
                this.hv_prefab=h;
            }

            public override HitboxVisual MakeObject()
            {
                HitboxVisual hv=MonoBehaviour.Instantiate(this.hv_prefab, this.parent);
                hv.SetVisible(false);
                return hv;
            }
        }
        
        public class RectVisualMaker:ObjectGenerator<RectVisual>{
            public Transform parent;
            public RectVisual rv_prefab;

            public RectVisualMaker(Transform p,RectVisual r){
                this.parent=p;
                this.rv_prefab=r;
            }
            
            public override RectVisual MakeObject()
            {
                RectVisual rv=MonoBehaviour.Instantiate(this.rv_prefab, this.parent);
                rv.SetVisible(false);
                return rv;
            }
        }

        public class TextVisualMaker:ObjectGenerator<TextVisual>{
            public Transform parent;
            public TextVisual tv_prefab;

            public TextVisualMaker(Transform p,TextVisual t){
                this.parent=p;
                this.tv_prefab=t;
            }
            
            public override TextVisual MakeObject()
            {
                TextVisual tv=MonoBehaviour.Instantiate(this.tv_prefab, this.parent);
                tv.SetVisible(false);
                return tv;
            }
        }
        
        /// <summary>
        /// Master switch for Visualize; visualizeCombat and visualizeMovement only matter while it
        /// is true, just as visualizeAnimText only matters while visualizeText is true.
        /// </summary>
        public bool visualize = false;
        public bool visualizeCombat = false;
        public bool visualizeMovement=false;
        public bool visualizeText=false;
        public bool visualizeAnimText=false;
        public Transform parent;
        public HitboxVisual hv_prefab;
        public RectVisual rv_prefab;
        public TextVisual tv_prefab;

        /// <summary>
        /// Created in Prepare and null until then, so every Get and Put helper depends on Prepare
        /// having run.
        /// </summary>
        private ObjectPool<HitboxVisual> hvpool;
        private ObjectPool<RectVisual> rvpool;
        private ObjectPool<TextVisual> tvpool;

        /// <summary>
        /// Visuals currently owned here, in the order they were handed out on the last call; entry
        /// i is reused for the i-th shape drawn on the next call.
        /// </summary>
        List<HitboxVisual> visuals = new List<HitboxVisual>();
        List<RectVisual> rvisuals = new List<RectVisual>();
        List<TextVisual> tvisuals = new List<TextVisual>();

        /// <summary>
        /// One buffer shared by all agents' label text; it is cleared before each agent.
        /// </summary>
        private StringBuilder sb=new StringBuilder();

        private HitboxVisual GetHV(){
            return hvpool.GetObject();
        }

        /// <summary>
        /// Hides before pooling, so pooled visuals stay invisible, as freshly made ones are, and a
        /// later GetHV only needs to position and show it.
        /// </summary>
        private void PutHV(HitboxVisual hv){
            hv.SetVisible(false);
            hvpool.PutObject(hv);
        }
        private RectVisual GetRV(){
            return rvpool.GetObject();
        }
        private void PutRV(RectVisual rv){
            rv.SetVisible(false);
            rvpool.PutObject(rv);
        }

        private TextVisual GetTV(){
            return tvpool.GetObject();
        }

        private void PutTV(TextVisual tv){
            tv.SetVisible(false);
            tvpool.PutObject(tv);
        }

        /// <summary>
        /// Each maker copies parent and the prefab now, so reassigning those fields afterwards does
        /// not change what the pools create; 16 is passed to each pool.
        /// </summary>
        public void Prepare(){
            hvpool = new ObjectPool<HitboxVisual>(new HitboxVisualMaker(parent,hv_prefab),16);
            rvpool =new ObjectPool<RectVisual>(new RectVisualMaker(parent,rv_prefab),16);
            tvpool = new ObjectPool<TextVisual>(new TextVisualMaker(parent,tv_prefab),16);
        }

        /// <summary>
        /// Returns every hitbox and rect visual to its pool; text labels are left alone and are
        /// handled by ClearTextVisuals.
        /// </summary>
        public void ClearVisuals(){
            for(int i=0;i<visuals.Count;i++){
                PutHV(visuals[i]);
            }
            visuals.Clear();
            for(int i=0;i<rvisuals.Count;i++){
                PutRV(rvisuals[i]);
            }
            rvisuals.Clear();
        }

        public void ClearTextVisuals(){
            for(int i=0;i<tvisuals.Count;i++){
                PutTV(tvisuals[i]);
            }
            tvisuals.Clear();
        }

        /// <summary>
        /// visIter counts capsule visuals used on this call and rvisIter counts rect visuals; an
        /// index below the held count reuses that list entry, otherwise a pooled visual is appended
        /// and the count grows. Hitboxes, hurtboxes and the airborne movement shape all share
        /// visIter, so they fill one list in draw order.
        /// </summary>
        public void Visualize(GameAgent[] agents){
            // With drawing off or no agents, held shape visuals are returned at once instead of
            // being trimmed a little at a time at the end.
            if(!visualize||agents.Length==0){
                if(visuals.Count>0||rvisuals.Count>0){
                    ClearVisuals();

                }
                return;
            }
            int visIter = 0;
            int visCount = visuals.Count;

            int rvisIter = 0;
            int rvisCount= rvisuals.Count;
            for(int agentIter=0;agentIter<agents.Length;agentIter++){
                GameAgent agent = agents[agentIter];

                if(visualizeCombat){
                    GameAgentAttack attack;
                    if(agent.TryGetAttack(out attack)){
                        for(int hbIter=0,hbCount=attack.HitBoxCount;hbIter<hbCount;hbIter++){

                            HitBox hb = attack.GetHitBox(hbIter);
                            // Hitboxes with activeHit get the strong color and the rest a paler
                            // one. Grab attacks test the grab flags in the order Normal, Command,
                            // Forced, so the first set flag wins; a grab with both Normal and
                            // Forced set shows purple, and one with none of them keeps red or
                            // pink.
                            Color c = hb.activeHit?Color.red:XKCDColors.Pink;

                            if(hb.prop.type==AtkProp.AtkType.Grab){
                                if(((int)hb.prop.grab & (int)AtkProp.Grab.Normal) > 0){
                                    c = hb.activeHit ?XKCDColors.MidnightPurple : XKCDColors.PinkPurple;
                                }else if(((int)hb.prop.grab & (int)AtkProp.Grab.Command) > 0){
                                    c = hb.activeHit?XKCDColors.PeachyPink:XKCDColors.PastelPink;
                                }else if(((int)hb.prop.grab & (int)AtkProp.Grab.Forced) > 0){
                                    c = hb.activeHit?XKCDColors.AcidGreen:XKCDColors.FreshGreen;
                                }
                            }
                            // Hitboxes use 0.5 alpha, against 0.3 for hurtboxes.
                            c.a=0.5f;

                            HitboxVisual hv;
                            if(visIter<visCount){
                                hv=visuals[visIter];
                            }else{
                                hv=GetHV();
                                visuals.Add(hv);
                                visCount++;
                            }
                            VisualizeColBox(hv,hb.cb,c);

                            visIter++;
                        }
                    }
                    GameAgentHurtset hurtset;
                    if(agent.TryGetHurtset(out hurtset)){
                        
                        
                        for(int hbIter=0,hbCount=hurtset.HurtBoxCount;hbIter<hbCount;hbIter++){
                        HurtBox hb = hurtset.GetHurtBox(hbIter);
                            Color c=Color.yellow;
                            switch(hb.type){
                                case HurtBox.HurtType.Intangible:
                                    c=Color.blue;
                                break;
                                case HurtBox.HurtType.Invincible:
                                c = Color.green;
                                break;
                                case HurtBox.HurtType.GrabbedOnly:
                                    c=XKCDColors.PurpleGrey;
                                break;
                                case HurtBox.HurtType.Normal:
                                    c=Color.yellow;
                                    // A TotalArmor above zero draws dark orange and one below zero
                                    // draws forest; zero keeps yellow.
                                    if(hb.TotalArmor>0){
                                        c=XKCDColors.DarkOrange;
                                    }
                                    if(hb.TotalArmor<0){
                                        c=XKCDColors.Forest;
                                    }
                                    break;
                                case HurtBox.HurtType.Block:
                                    c=Color.cyan;
                                    if(hb.TotalArmor>0){
                                        c=Color.white;
                                    }
                                    if(hb.TotalArmor<0){
                                        c=XKCDColors.Gold;
                                    }
                                    break;
                            }
                            GameAgentCombat gac;
                            // Agent-wide invincibility overrides the color chosen from the box
                            // type, so all of that agent's hurtboxes draw green.
                            if(agent.TryGetCombat(out gac)&&gac.Invincible){
                                c=Color.green;
                            }
                            c.a=0.3f;
                            HitboxVisual hv;
                            if(visIter<visCount){
                                hv=visuals[visIter];
                            }else{
                                hv=GetHV();
                                visuals.Add(hv);
                                visCount++;
                            }
                            VisualizeColBox(hv,hb.cb,c);
                            visIter++;
                        }
                    }
                }

                if(visualizeMovement){
                    GameAgentMovement movement;
                    if(agent.TryGetMovement(out movement)){
                        // The grab-edge region is grown by Include from the agent's center out to
                        // four points, with forward and back scaled by ForwardDir so the extents
                        // flip with facing; with face -1, grabEdgeExtendFwd 2 and
                        // grabEdgeExtendBack 1, it reaches 2 to the left and 1 to the right.
                        if(movement.liveconfig.grabEdge){
                            AABB2D rect=AABB2D.Default;
                            Vector2 movementNow = agent.GetCenter();
                            Vector2 movementLast = movementNow-(movement.moveVel*(movement.framesSinceTeleport>0?agent.move_dt_f:0f));
                            int face=agent.ForwardDir;
                            rect.Include(movementNow+(Vector2.right*movement.liveconfig.grabEdgeExtendFwd*face));
                            rect.Include(movementNow+(Vector2.left*movement.liveconfig.grabEdgeExtendBack*face));
                            rect.Include(movementNow+(Vector2.up*movement.liveconfig.grabEdgeExtendUp));
                            rect.Include(movementNow+(Vector2.down*movement.liveconfig.grabEdgeExtendDown));

                            RectVisual rv;
                            if(rvisIter<rvisCount){
                                rv=rvisuals[rvisIter];
                            }else{
                                rv=GetRV();
                                rvisuals.Add(rv);
                                rvisCount++;
                            }

                            Color c = Color.black;
                            c.a=0.3f;
                            VisualizeRect(rv,rect,c);
                            rvisIter++;

                        }

                        if(!movement.liveconfig.disableMovement){

                            Color c = XKCDColors.BlueViolet;
                            c.a=0.9f;

                            // When airborne with simple free movement, the current quad's midpoint
                            // is passed as both capsule ends, so the shape has no length, only
                            // simpleRadius around that point.
                            if(!movement.MovementState.grounded && movement.MovementState.config.simpleFreeMovement){                           
                                HitboxVisual hv;
                                
                                if(visIter<visCount){
                                    hv=visuals[visIter];
                                }else{
                                    hv=GetHV();
                                    visuals.Add(hv);
                                    visCount++;
                                }
                                Vector2 cquad = movement.MovementState.currentQuad.mid;
                                hv.VisualizeHitbox(cquad,cquad,movement.MovementState.config.simpleRadius,c);
                                hv.SetVisible(true);
                                visIter++;
                            }
                            else{
                                // Otherwise draws a cross: a bar from the quad's left point to its
                                // right point thickened vertically, and one from top to bottom
                                // thickened horizontally. rvisIter advances between the two
                                // lookups so that rv and rv2 never get the same list entry.
                                AABB2D rectGrounded=AABB2D.Default;
                                
                                RectVisual rv,rv2;
                                if(rvisIter<rvisCount){
                                    rv=rvisuals[rvisIter];
                                }else{
                                    rv=GetRV();
                                    rvisuals.Add(rv);
                                    rvisCount++;
                                }
                                rvisIter++;
                                if(rvisIter<rvisCount){
                                    rv2=rvisuals[rvisIter];
                                }else{
                                    rv2=GetRV();
                                    rvisuals.Add(rv2);
                                    rvisCount++;
                                }
                                rvisIter++;
                                
                                
                                rectGrounded.Include(movement.MovementState.currentQuad.left,movement.MovementState.currentQuad.right);
                                rectGrounded.GrowV(0.1f);
                                VisualizeRect(rv,rectGrounded,c);
                                
                                rectGrounded=AABB2D.Default;
                                rectGrounded.Include(movement.MovementState.currentQuad.top,movement.MovementState.currentQuad.bottom);
                                rectGrounded.GrowH(0.1f);
                                VisualizeRect(rv2,rectGrounded,c);
                            }

                            



                            // Whenever movement is enabled, a box grown by 0.3 around
                            // MovementState.worldPos is drawn, taking the next rect slot after the
                            // others.
                            AABB2D rect=AABB2D.Default;
                            
                            rect.Include(movement.MovementState.worldPos);
                            rect.Grow(0.3f);    

                            RectVisual rv3;
                            if(rvisIter<rvisCount){
                                rv3=rvisuals[rvisIter];
                            }else{
                                rv3=GetRV();
                                rvisuals.Add(rv3);
                                rvisCount++;
                            }
                            c= XKCDColors.DarkCyan;
                            c.a=0.9f;
                            VisualizeRect(rv3,rect,c);
                            rvisIter++;
                        }
                        
                        
                        
                    }
                }
            }


            // Surplus entries from earlier calls are handled here: those from visIter up to the
            // second-to-last are hidden but stay listed for reuse, and only the last is pooled and
            // removed, so the list shrinks by one per call. For example, with visCount 5 and
            // visIter 2, entries 2 and 3 are hidden, entry 4 is pooled, and 4 entries remain.
            if(visIter<visCount){
                for(int i=visIter;i<visCount-1;i++){
                    visuals[i].SetVisible(false);
                }
                PutHV(visuals[visCount-1]);
                visuals.RemoveAt(visCount-1);
            }
            // The rect list is trimmed the same way.
            if(rvisIter<rvisCount){
                for(int i=rvisIter;i<rvisCount-1;i++){
                    rvisuals[i].SetVisible(false);
                }
                PutRV(rvisuals[rvisCount-1]);
                rvisuals.RemoveAt(rvisCount-1);
            }
        }
        /// <summary>
        /// Works like Visualize, but for labels: agents whose animation writes no text take no
        /// slot, so labels are packed in the order of agents that do.
        /// </summary>
        public void VisualizeText(GameAgent[] agents){
            if(!visualizeText||agents.Length==0){
                if(tvisuals.Count>0){
                    ClearTextVisuals();
                }
                return;
            }
            int tvisIter = 0;
            int tvisCount= tvisuals.Count;

            for(int agentIter =0; agentIter<agents.Length;agentIter++){
                GameAgent agent = agents[agentIter];

                sb.Clear();bool shouldDraw=false;
                GameAgentAnimation anim;
                if(visualizeAnimText&&agent.TryGetAnim(out anim))
                {
                    // AddTextVis appends to sb, and its return value alone decides whether the
                    // label is drawn.
                    if(anim.ganim.AddTextVis(sb)){
                        shouldDraw = true;
                    }
                }
                if(shouldDraw){
                    TextVisual t;
                    if(tvisIter<tvisCount){
                        t=tvisuals[tvisIter];
                    }else{
                        t=GetTV();
                        tvisuals.Add(t);
                        tvisCount++;
                    }

                    // The label sits 2 units above the agent's center height and 2 to the left of
                    // its center, with surrounding whitespace trimmed from the text.
                    t.Visualize(agent.GetCenter()+(Vector3.up*(agent.GetCenterHeight()+2f))+Vector3.left*2f,sb.ToString().Trim());
                    t.SetVisible(true);
                    tvisIter++;
                }
            }

            // The label list is trimmed the same way as the shape lists in Visualize.
            if(tvisIter<tvisCount){
                for(int i=tvisIter;i<tvisCount-1;i++){
                    tvisuals[i].SetVisible(false);
                }
                PutTV(tvisuals[tvisCount-1]);
                tvisuals.RemoveAt(tvisCount-1);
            }
        }

        /// <summary>
        /// Each draw path sets the shape and then enables it, because pooled visuals and hidden
        /// surplus entries arrive invisible.
        /// </summary>
        private void VisualizeColBox(HitboxVisual hv,ColBox cb, Color c){
            hv.VisualizeHitbox(cb.A,cb.B,cb.Radius,c);
            hv.SetVisible(true);
        }
        private void VisualizeColBox(HitboxVisual hv,Vector3 a, Vector3 b, float r, Color c){
            hv.VisualizeHitbox(a,b,r,c);
            hv.SetVisible(true);
        }
        private void VisualizeRect(RectVisual rv,AABB2D rect, Color c){
            rv.VisualizeRect(rect,c);
            rv.SetVisible(true);
        }
        
    }
}
