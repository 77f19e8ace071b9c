/*
 * Changes hurtbox properties on the agent while the action runs. The action holds an array of HBM
 * entries; PrepareAction lets each entry prepare its float source, then Happen applies the entries
 * in array order, so a later entry that targets the same property on the same hurtbox overwrites
 * an earlier one. Each entry chooses a property, a hurtbox index or all hurtboxes, and either a
 * hurt type or a float value. Serialization writes the entry count followed by each entry.
 */
using System;
using System.Collections.Generic;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
    public class SAManipHurtBox : StateAction {
        /// <summary>
        /// Null until EditDraw, WriteSerial or ReadSerial assigns it.
        /// </summary>
        public HBM[] maniparr;
        /// <summary>
        /// Stored as its integer ordinal in HBM.WriteSerial, so inserting or reordering members
        /// changes what saved data means; values run from 0 for radius to 15 for localOffsetZ2nd.
        /// </summary>
        public enum Manip {
            radius,
            type,
            armor,
            kbarmor,
            worldOffsetX,
            worldOffsetY,
            worldOffsetZ,
            localOffsetX,
            localOffsetY,
            localOffsetZ,
            worldOffsetX2nd,
            worldOffsetY2nd,
            worldOffsetZ2nd,
            localOffsetX2nd,
            localOffsetY2nd,
            localOffsetZ2nd,
        }
        
        /// <summary>
        /// Runs each entry's float source preparation; Happen reads those sources afterwards.
        /// </summary>
        public override void PrepareAction(GameAgent ga) {
            for (int i = 0; i < maniparr.Length; ++i) {
                maniparr[i].Prepare(ga);
            }
        }

        public override void Happen(GameAgent ga) {
            for (int i = 0; i < maniparr.Length; ++i) {
                maniparr[i].Happen(ga);
            }
        }
        public override void WriteSerial(Writer w) {
            w.AddInt(31);
            w.AddInt(0);
            // A null array is stored back as empty, so the written count is 0 and ReadSerial
            // builds an empty array.
            if (maniparr == null) {
                maniparr = new HBM[0];
            }
            w.AddInt(maniparr.Length);
            for (int i = 0; i < maniparr.Length; ++i) {
                // Null entries are replaced in place by default HBMs, keeping the written count
                // equal to the number of records that follow.
                if (maniparr[i] == null) {
                    maniparr[i] = new HBM();
                }
                maniparr[i].WriteSerial(w);
            }
        }
        
        public static SAManipHurtBox ReadSerial(Reader r) {
            r.GetNextInt();
            r.GetNextInt();
            var sa = new SAManipHurtBox();
            // The count decides how many HBM records are read; a count of 0 gives an empty array,
            // matching WriteSerial.
            int _arrlen = r.GetNextInt();
            sa.maniparr = new HBM[_arrlen];
            for (int i = 0; i < _arrlen; ++i) {
                sa.maniparr[i] = HBM.ReadSerial(r);
            }
            return sa;
        }
        
        public override void EditDraw(EditDrawer ed) {
            ed.Vertical(0, (r) => {
                if (maniparr == null) {
                    maniparr = new HBM[0];
                }
                // The clicked row is only remembered inside the loop and removed afterwards, so
                // the array is not rebuilt while it is being iterated; if several delete buttons
                // fire in one pass, the last one wins.
                int remove = -1;
                for (int i = 0; i < maniparr.Length; ++i) {
                    ed.Horizontal(0, delegate(Rect rr) {
                        maniparr[i].EditDraw(ed);
                        if (GUILayout.Button(ed.Del)) {
                            remove = i;
                        }
                    });
                }
                if (remove > -1) {
                    // Copies into a list to drop one element, e.g. removing index 1 from [a, b, c]
                    // leaves [a, c].
                    List<HBM> contlist = new List<HBM>();
                    for (int i = 0; i < maniparr.Length; ++i) {
                        contlist.Add(maniparr[i]);
                    }
                    contlist.RemoveAt(remove);
                    maniparr = contlist.ToArray();
                }
                
                if (GUILayout.Button(ed.Add, GUILayout.Width(100))) {
                    List<HBM> contlist = new List<HBM>();
                    for (int i = 0; i < maniparr.Length; ++i) {
                        contlist.Add(maniparr[i]);
                    }
                    contlist.Add(new HBM());
                    maniparr = contlist.ToArray();
                }

            });
        }
        
        /// <summary>
        /// One manipulation: which property (manip), which hurtbox (a negative index means every
        /// hurtbox), the hurt type used only for Manip.type, and the float source used for every
        /// other property.
        /// </summary>
        public class HBM {
            public Manip manip;
            public int hurtbox;
            public FloatSourceContainer fsc;
            public HurtBox.HurtType type;
            
            public void EditDraw(EditDrawer ed) {
                if (fsc == null) {
                    fsc = new FloatSourceContainer(new FSMovement());
                }
                ed.Horizontal(0, delegate(Rect r) {
                    manip = (Manip)ed.EnumPopup("Manip", manip, GUILayout.MaxWidth(100));
                    // The label switches to show that a negative index targets all hurtboxes.
                    hurtbox = ed.IntField(hurtbox < 0 ? "All hurtboxes" : "Hurtbox", hurtbox, GUILayout.MaxWidth(100));
                    // Manip.type edits an enum instead of a number, so its float source is hidden
                    // here but is still saved.
                    switch (manip) {
                        case Manip.type:
                            type = (HurtBox.HurtType)ed.EnumPopup("Type", type, GUILayout.MaxWidth(100));
                            break;
                        default:
                            fsc.EditDraw(ed);
                            break;
                    }
                });
            }
            
            public void Prepare(GameAgent ga) {
                fsc.PrepareFS(ga);
            }
            
            public void Happen(GameAgent ga) {
                GameAgentHurtset hs;
                if (!ga.TryGetHurtset(out hs)) {
                    return;
                }
                HurtBox hb;
                if (hurtbox < 0) {
                    int HBC = hs.HurtBoxCount;
                    // In the all-hurtboxes case the value comes from a single GetValue call, so
                    // every hurtbox receives the same number.
                    float value = fsc.GetValue(ga);
                    for (int i = 0; i < HBC; ++i) {
                        hb = hs.GetHurtBox(i);
                        ManipulateHurtbox(hb, value);
                    }
                } else {
                    hb = hs.GetHurtBox(hurtbox);
                    // When GetHurtBox returns null for this index, nothing is changed.
                    if (hb == null) {
                        return;
                    }
                    ManipulateHurtbox(hb, fsc.GetValue(ga));
                }
            }

            /// <summary>
            /// Applies value to the one property chosen by manip; for Manip.type the value is
            /// ignored and the stored type is used instead.
            /// </summary>
            private void ManipulateHurtbox(HurtBox hb, float value) {
                ColBox cb;
                switch(manip) {
                    case Manip.radius:
                        // The collision box is read out, changed and assigned back, which keeps
                        // the change on hb whether cb hands out a copy or a shared instance.
                        cb = hb.cb;
                        cb.Radius = value;
                        hb.cb = cb;
                        break;
                    case Manip.type:
                        hb.type = type;
                        break;
                    case Manip.armor:
                        // Armor values are integers, so the float is rounded to the nearest whole
                        // number, e.g. 2.6 becomes 3.
                        hb.launcharmor = Mathf.RoundToInt(value);
                        break;
                    case Manip.kbarmor:
                        hb.knockbackarmor = Mathf.RoundToInt(value);
                        break;
                    case Manip.worldOffsetX:
                        cb = hb.cb;
                        cb.SetWorldOffsetX(value);
                        hb.cb = cb;
                        break;
                    case Manip.worldOffsetY:
                        cb = hb.cb;
                        cb.SetWorldOffsetY(value);
                        hb.cb = cb;
                        break;
                    case Manip.worldOffsetZ:
                        cb = hb.cb;
                        cb.SetWorldOffsetZ(value);
                        hb.cb = cb;
                        break;
                    case Manip.localOffsetX:
                        cb = hb.cb;
                        cb.SetLocalOffsetX(value);
                        hb.cb = cb;
                        break;
                    case Manip.localOffsetY:
                        cb = hb.cb;
                        cb.SetLocalOffsetY(value);
                        hb.cb = cb;
                        break;
                    case Manip.localOffsetZ:
                        cb = hb.cb;
                        cb.SetLocalOffsetZ(value);
                        hb.cb = cb;
                        break;
                    case Manip.worldOffsetX2nd:
                        cb = hb.cb;
                        cb.SetWorldOffsetX2nd(value);
                        hb.cb = cb;
                        break;
                    case Manip.worldOffsetY2nd:
                        cb = hb.cb;
                        cb.SetWorldOffsetY2nd(value);
                        hb.cb = cb;
                        break;
                    case Manip.worldOffsetZ2nd:
                        cb = hb.cb;
                        cb.SetWorldOffsetZ2nd(value);
                        hb.cb = cb;
                        break;
                    case Manip.localOffsetX2nd:
                        cb = hb.cb;
                        cb.SetLocalOffsetX2nd(value);
                        hb.cb = cb;
                        break;
                    case Manip.localOffsetY2nd:
                        cb = hb.cb;
                        cb.SetLocalOffsetY2nd(value);
                        hb.cb = cb;
                        break;
                    case Manip.localOffsetZ2nd:
                        cb = hb.cb;
                        cb.SetLocalOffsetZ2nd(value);
                        hb.cb = cb;
                        break;
                }
            }
            
            /// <summary>
            /// Layout is a leading 0, then manip, hurtbox, type and the float source; ReadSerial
            /// reads in this order and ignores the leading value.
            /// </summary>
            public void WriteSerial(Writer w) {
                w.AddInt(0);
                w.AddInt((int)manip);
                w.AddInt(hurtbox);
                w.AddInt((int)type);
                // A null source is replaced by a default container so a float-source record is
                // always written.
                if (fsc == null) {
                    fsc = new FloatSourceContainer();
                }
                fsc.WriteSerial(w);
            }
            
            public static HBM ReadSerial(Reader r) {
                r.GetNextInt();
                var hbm = new HBM {
                    manip = (Manip)r.GetNextInt(),
                    hurtbox = r.GetNextInt(),
                    type = (HurtBox.HurtType)r.GetNextInt(),
                    fsc = FloatSourceContainer.ReadSerial(r)
                };

                return hbm;
            }
        }
    }
}
