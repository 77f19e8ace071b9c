/*
 * Arms a nested state action to run on bounce. PrepareAction prepares the nested action and
 * registers it with the agent, keeping the returned number; Happen hands that number to the state
 * machine as the bounce action, so PrepareAction must run first. The editor picks or pastes the
 * nested action and draws it indented.
 */
using System;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
    public class SAOnBounce : StateAction {
        public StateAction action;
        /// <summary>
        /// Value returned by RegisterStateAction; it stays 0 until PrepareAction runs.
        /// </summary>
        private int reg;
        public override void PrepareAction(GameAgent ga) {
            action.PrepareAction(ga);
            reg = ga.RegisterStateAction(action);
        }
        
        public override void Happen(GameAgent ga) {
            if (ga.TryGetStateMachine(out var sm)) {
                sm.SetBounceAction(reg);
            }
        }
        
        public override void EditDraw(EditDrawer ed) {
            ed.Vertical(0, (r) => {
                // A missing nested action is replaced by a plain StateAction so the drawing below
                // always has an action to show.
                if (action == null) {
                    action = new StateAction();
                }
                ed.Horizontal(0, delegate(Rect rr) {
                    if (GUILayout.Button("Select OnBounce Action")) {
                        ed.OpenSelectActionWindow((sa) => {
                            action = sa;
                        }, "Select OnBounce Action");
                    }
                    ed.Colorize(Color.green, () => {
                        if (GUILayout.Button("Paste Action", GUILayout.MaxWidth(100))) {
                            action = ed.PasteAction();
                        }
                    });
                });
                GUILayout.Space(4);
                ed.Horizontal(0, delegate(Rect rr) {
                    GUILayout.Space(16);
                    ed.DrawStateAction(action);
                    GUILayout.Space(6);
                });
                GUILayout.Space(6);
            });
        }
        public override void WriteSerial(Writer w) {
            w.AddInt(18);
            w.AddInt(0);
            // Same null replacement as in the editor, so a nested record always follows the two
            // header ints and ReadSerial can read it back.
            if (action == null) { action = new StateAction(); }
            action.WriteSerial(w);
        }
        public static SAOnBounce ReadSerial(Reader r) {
            r.GetNextInt();
            r.GetNextInt();
            return new SAOnBounce {
                action = StateAction.ReadSerial(r)
            };
        }
    }
}
