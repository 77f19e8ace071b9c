/*
 * Detaches the agent from its parent through the movement component when the action fires; agents
 * without movement are left alone, and only the two header ints are saved.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
    public class SALeaveGround : StateAction {
        public override void Happen(GameAgent ga) {
            GameAgentMovement mov;
            if (ga.TryGetMovement(out mov)) {
                mov.LeaveParent();
            }
        }
        
        public override void EditDraw(EditDrawer ed) {
            GUILayout.Label("Leaves parent");
        }

        public override void WriteSerial(Writer w) {
            w.AddInt(63);
            w.AddInt(0); // serial version
        }

        public static SALeaveGround ReadSerial(Reader r) {
            r.GetNextInt();
            r.GetNextInt();
            return new SALeaveGround();
        }
    }
}
