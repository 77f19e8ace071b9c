/*
 * Keyboard harness that advances a GameFX in fixed 1/60 s steps. Z toggles stepping from real
 * frame time, X flips the effect's on flag, C restarts it, and V banks one extra step. Time builds
 * up in accum, and each frame spends at most one step of it.
 */
using UnityEngine;

namespace Melvorio {
    public class DebugFX:MonoBehaviour {
        public GameFX fx;
        bool upd;
        float accum;
        public void Update() {
            if(fx!=null) {
                if(Input.GetKeyDown(KeyCode.Z)) {
                    this.upd=!this.upd;
                    Debug.Log("Turned upd "+(this.upd?"on":"off"));
                }
                if(Input.GetKeyDown(KeyCode.X)) {
                    this.fx.on=!this.fx.on;
                    Debug.Log("Turned fx "+(fx.on?"on":"off"));
                }
                if(Input.GetKeyDown(KeyCode.C)) {
                    this.fx.restart();
                    Debug.Log("Restarted fx");
                }
                if(Input.GetKeyDown(KeyCode.V)) {
                    this.accum+=1f/60;
                    Debug.Log("fed frame");
                }
                if(upd) {
                    this.accum+=Time.deltaTime;
                }
                // Only one step runs per frame, so any time beyond 1/60 s stays banked in accum
                // for later frames.
                if(this.accum>=(1f/60)) {
                    this.fx.upd(1f/60);
                    this.accum-=1f/60;
                }
            }
        }
    }
}
