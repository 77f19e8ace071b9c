/*
 * Arms a nested state action for a named cancel. PrepareAction prepares the nested action and
 * registers it with the agent, storing the returned number; Happen passes that number and the
 * cancel id to the state machine, so PrepareAction has to run first. The editor edits the id and
 * lets the nested action be picked, pasted and drawn indented.
 */
using System;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
    public class SAOnCancel : StateAction {
        public string id;
        public StateAction action;
        /// <summary>
        /// Registration result from PrepareAction; 0 before it runs.
        /// </summary>
        private int reg;
        public override void PrepareAction(GameAgent ga) {
            action.PrepareAction(ga);
            reg = ga.RegisterStateAction(action);
        }
        
        public override void Happen(GameAgent ga) {
            if (ga.TryGetStateMachine(out var sm)) {
                // Agents without a state machine skip this.
                sm.SetOnCancelAction(reg, id);
            }
        }
        
        public override void EditDraw(EditDrawer ed) {
            ed.Vertical(0, (r) => {
                id = ed.TextField("Cancel ID", id);
                if (action == null) {
                    action = new StateAction();
                }
                ed.Horizontal(0, delegate(Rect rr) {
                    if (GUILayout.Button("Select OnCancel Action")) {
                        ed.OpenSelectActionWindow((sa) => {
                            action = sa;
                        }, "Select OnCancel Action");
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
        /// <summary>
        /// After the two header ints come the id and then the nested action, the same order
        /// ReadSerial reads them in; a null action is written as a plain StateAction.
        /// </summary>
        public override void WriteSerial(Writer w) {
            w.AddInt(22);
            w.AddInt(0);
            w.AddString(id);
            if (action == null) { action = new StateAction(); }
            action.WriteSerial(w);
        }
        public static SAOnCancel ReadSerial(Reader r) {
            r.GetNextInt();
            r.GetNextInt();
            return new SAOnCancel {
                id = r.GetNextString(),
                action = StateAction.ReadSerial(r)
            };
        }
    }
}
