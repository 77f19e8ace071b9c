/*
 * Keeps a pooled list of hurtboxes tied to the agent's bones, plus one bounding box around them
 * all. PrepareHurtset must run first: it caches the bones, and without them ApplySetup and
 * UpdateHurtboxes do nothing. ApplySetup sizes the list and builds each box's shape from one or
 * two bone tracks. UpdateHurtboxes moves the boxes, and UpdateBBox then merges their bounds. The
 * list only changes inside SetHurtBoxCount, so boxes come from and go back to HurtBoxPool.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Melvorio {
    public class GameAgentHurtset : AttachedGameAgent {
		
        private bool hasBones;
        private GameAgentBones bones;
		
        private List<HurtBox> hurtboxes = new List<HurtBox>();
        [NonSerialized] public bool hasBBox;
        public AABB2D Bbox = AABB2D.Default;
		
        private int hbcount;
        public int HurtBoxCount {
            get => hbcount;
        }

        /// <summary>
        /// The list is resized to the other set's count first, so every index copied below exists
        /// on both sides.
        /// </summary>
        public void CopyState(GameAgentHurtset other) {
            hasBBox = other.hasBBox;
            Bbox = other.Bbox;
            SetHurtBoxCount(other.hbcount);
            for (int i = 0; i < hbcount; i++) {
                hurtboxes[i].CopyFrom(other.hurtboxes[i]);
            }
        }

        public void PrepareHurtset() {
            Bbox.Reset();
            hasBones = agent.TryGetBones(out bones);
        }

        public void DestroyCleanUp() {
            SetHurtBoxCount(0);
            bones = null;
        }

        public void UpdateBBox() {
            Bbox.Reset();
            foreach (var h in hurtboxes) {
                h.UpdBBox();
                // Both corners of each box's bounds are included, so Bbox spans every hurtbox;
                // with no boxes it stays reset and hasBBox is false.
                Bbox.Include(h.cb.Bbox.botr);
                Bbox.Include(h.cb.Bbox.topl);
            }
            hasBBox = hbcount > 0;
        }

        public void UpdateHurtset() {
            UpdateHurtboxes();
	
        }

        /// <summary>
        /// Negative counts clamp to 0. Growing takes boxes from HurtBoxPool, passing each new
        /// index; shrinking returns them from the end. For example, going from 3 to 1 releases
        /// index 2, then index 1, and stops at hbc == 1.
        /// </summary>
        public void SetHurtBoxCount(int num) {
            num = Mathf.Max(num, 0);
            int hbc = hbcount;
            if(num == hbc) return;
            if(num > hbc) {
                for(; hbc < num; hbc++) {
                    hurtboxes.Add(HurtBoxPool.GetObject(hbc));
                }
            } else {
                do {
                    hbc--;
                    HurtBoxPool.PutObject(hurtboxes[hbc]);
                    hurtboxes.RemoveAt(hbc);
                } while(hbc > num);
            }
            hbcount = hbc;
        }

        public HurtBox GetHurtBox(int num) {
            if(num >= 0 && num < hbcount) return hurtboxes[num];
            return null;
        }
        public void ApplySetup(HurtSetSetup hss) {
			
            if(!hasBones) return;
			
            SetHurtBoxCount(hss.hurtbones.Length);
			
            for(int i = 0; i < hss.hurtbones.Length; i++) {
                var hb = hss.hurtbones[i];

                var bone_index = bones.GetBoneId(hb.bone_a);
				
                // If the first bone is not found, this hurtbox keeps whatever settings it already
                // had.
                if(bone_index >= 0) {
					
                    var bone = bones.GetBone(bone_index);

                    var hbox = GetHurtBox(i);

                    hbox.type = hb.type;
                    hbox.launcharmor = hb.armor;
                    hbox.knockbackarmor = hb.knockbackarmor;
					
                    var ofs = hb.worldOffset_a;
                    // Multiplying the horizontal offset by ForwardDir mirrors it with the agent's
                    // facing.
                    ofs.x *= agent.ForwardDir;

                    var cb = new ColBox(bone, bone_index, hb.localOffset_a, ofs, hb.radius, hb.forceZ0);
					
                    hbox.cb = cb;

                    // The second bone is optional; when it is found, its track is added and the
                    // box is stored again.
                    bone_index = bones.GetBoneId(hb.bone_b);
                    if(bone_index >= 0) {
						
                        bone = bones.GetBone(bone_index);

                        ofs = hb.worldOffset_b;
                        ofs.x *= agent.ForwardDir;
                        cb.AddSecondTrack(bone, bone_index, hb.localOffset_b, ofs);
                        hbox.cb = cb;
						
                    }

                }
				
            }
        }

        public void UpdateHurtboxes() {
            if(hasBones) {
                foreach(var hb in hurtboxes){
                    hb.Update(bones, 0);
                }
            }
        }
    }
}
