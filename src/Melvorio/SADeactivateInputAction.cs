/*
 * Deactivates one input trigger, chosen by id, on the agent's standard input component when the
 * action fires; the id is the only data saved and loaded.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
    public class SADeactivateInputAction : StateAction {
        public string id;
        public override void Happen(GameAgent ga) {
            GameAgentStandardInput si;
            // Agents without a standard input component are skipped silently.
            if (ga.TryGetStandardInput(out si)) {
                si.DeactivateInputTrigger(id);
            }
        }
        public override void WriteSerial(Writer w) {
            w.AddInt(7);
            w.AddInt(0); // serial version
            w.AddString(id);
        }
        
        /// <summary>
        /// Both leading ints are read and discarded here, so only the trigger id carries data.
        /// </summary>
        public static SADeactivateInputAction ReadSerial(Reader r) {
            r.GetNextInt();
            r.GetNextInt();
            return new SADeactivateInputAction() {
                id = r.GetNextString()
            };
        }
        public override void EditDraw(EditDrawer ed) {
            id = ed.TextField("Deactivate ID", id);
        }
    }
}
