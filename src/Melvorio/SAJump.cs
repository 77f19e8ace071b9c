/*
 * Starts a named jump on the agent. PrepareAction prepares the stored Jump and registers it with
 * the agent's jumps component, keeping the returned index. Happen later starts the jump by its id
 * and that index, so PrepareAction has to run first. The editor lets a Jump be picked from a
 * window and edits its fields inline.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
    public class SAJump : StateAction {
        public Jump jump;
        public string jumpid;
        /// <summary>
        /// Index returned by RegisterJump, or -1 when the agent had no jumps component at
        /// preparation.
        /// </summary>
        private int reg_j;
        public override void PrepareAction(GameAgent ga) {
            jump.PrepareJump(ga);
            if (ga.TryGetJumps(out var j)) {
                reg_j = j.RegisterJump(jump);
            } else {
                reg_j = -1;
            }
        }
        
        public override void Happen(GameAgent ga) {
            if (ga.TryGetJumps(out var j)) {
                j.StartJump(jumpid, reg_j);
            }
        }
        
        public override void EditDraw(EditDrawer ed) {
            if (jump == null) {
                jump = new Jump();
            }
            ed.Vertical(0, (r) => {
                jumpid = ed.TextField("Jump Id", jumpid);
                if (GUILayout.Button("Select Jump")) {
                    // A null result from the selection window leaves the current jump in place.
                    ed.OpenSelectJumpWindow((j) => {
                        if (j != null) {
                            jump = j;
                        }
                    }, "Select Jump");
                }
                GUILayout.Space(4);
                ed.Horizontal(0, delegate(Rect rr) {
                    GUILayout.Space(6);
                    ed.Vertical(0, delegate(Rect rrr) {
                        // The background tint is computed from the jump's type name.
                        ed.Colorize(XKCDColors.HashMe(jump.GetType().Name, 0.5f, 1f), () => {
                            GUI.Box(rrr, GUIContent.none);
                        });
                        ed.FontSize(14, () => {
                            GUILayout.Label(jump.GetType().Name);
                        });
                        jump.EditDraw(ed);
                    });
                    GUILayout.Space(6);
                });
                GUILayout.Space(6);
            });
        }
        
        /// <summary>
        /// Writes jumpid before the jump, the same order ReadSerial uses; a null jump is replaced
        /// by a default Jump so a jump record is always written.
        /// </summary>
        public override void WriteSerial(Writer w) {
            w.AddInt(60);
            w.AddInt(0); // serial version
            w.AddString(jumpid);
            if (jump == null) {
                jump = new Jump();
            }
            jump.WriteSerial(w);
        }

        public static SAJump ReadSerial(Reader r) {
            r.GetNextInt();
            r.GetNextInt();
            return new SAJump() {
                jumpid = r.GetNextString(),
                jump = Jump.ReadSerial(r)
            };
        }
    }
}
