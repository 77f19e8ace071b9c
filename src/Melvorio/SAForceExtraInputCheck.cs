/*
 * Asks the agent's standard input component for one more input check when the action fires; there
 * is nothing to configure, and only the two header ints are saved.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
    public class SAForceExtraInputCheck : StateAction {
        public override void Happen(GameAgent ga) {
            GameAgentStandardInput si;
            if (ga.TryGetStandardInput(out si)) {
                si.ForceExtraInputCheck();
            }
        }
        public override void WriteSerial(Writer w) {
            w.AddInt(73);
            w.AddInt(0); // serial version
        }
        
        /// <summary>
        /// Consumes the two header ints that WriteSerial emits, so the reader stays aligned for
        /// whatever record follows.
        /// </summary>
        public static SAForceExtraInputCheck ReadSerial(Reader r) {
            r.GetNextInt();
            r.GetNextInt();
            return new SAForceExtraInputCheck();
        }
        public override void EditDraw(EditDrawer ed) {
            GUILayout.Label("Triggers an additional input check after the current state update");
        }
    }
}
