/*
 * Plays a GameFX in a scene for inspection: each frame advances it by the fixed time step, and
 * Space restarts it and switches it on.
 */
using UnityEngine;

namespace Melvorio
{
    public class VisualizeVFX : MonoBehaviour
    {
        public GameFX vfxRef;
        void Update()
        {
            if (this.vfxRef != null)
            {
                vfxRef.upd(Time.fixedDeltaTime);
                if (Input.GetKeyDown(KeyCode.Space))
                {
                    vfxRef.restart();
                    vfxRef.on = true;
                }
            }
            else
            {
                // Logged every frame while no effect is assigned.
                Debug.LogError("vfxRef cannot be null");
            }
        }
    }
}
