/*
 * Calls UnHogMe on the context's stage, passing the agent's addedToContextOrder, when the action
 * fires; no component check is made, and only the two header ints are saved.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
    public class SAUnHogEdge : StateAction {
        public override void Happen(GameAgent ga) {
            ga.Context.stage.UnHogMe(ga.addedToContextOrder);
        }
        
        public override void EditDraw(EditDrawer ed) {
            GUILayout.Label("Unhogs edge");
        }
        public override void WriteSerial(Writer w) {
            w.AddInt(64);
            w.AddInt(0); // serial version
        }
        
        public static SAUnHogEdge ReadSerial(Reader r) {
            r.GetNextInt();
            r.GetNextInt();
            return new SAUnHogEdge();
        }
    }
}
