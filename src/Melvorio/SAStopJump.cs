/*
 * Stops either every jump on the agent or only the one with the given id, depending on stopAll,
 * when the action fires; nothing happens if the agent has no jumps component.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio {
    public class SAStopJump : StateAction {
        public bool stopAll;
        public string jumpid;
        
        public override void Happen(GameAgent ga) {
            if (ga.TryGetJumps(out var j)) {
                if (stopAll) {
                    j.StopAllJumps();
                } else {
                    j.StopJump(jumpid);
                }
            }
        }
        
        public override void EditDraw(EditDrawer ed) {
            ed.Horizontal(0, (r) => {
                stopAll = ed.Toggle("Stop All Jumps", stopAll);
                if (!stopAll) {
                    // The id field is hidden while stopAll is set, but its value is kept and still
                    // saved.
                    jumpid = ed.TextField("Stop Jump Id", jumpid);
                }
            });
        }
        
        public override void WriteSerial(Writer w) {
            w.AddInt(61);
            w.AddInt(0); // serial version
            // The flag is stored as an int and read back as true for any positive value, e.g. 7
            // reads as true and 0 as false.
            w.AddInt(stopAll ? 7 : 0);
            w.AddString(jumpid);
        }

        public static SAStopJump ReadSerial(Reader r) {
            r.GetNextInt();
            r.GetNextInt();
            return new SAStopJump() {
                stopAll = r.GetNextInt() > 0,
                jumpid = r.GetNextString()
            };
        }
    }
}
