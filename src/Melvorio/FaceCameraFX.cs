/*
 * Advances the base timer and then resets the rotate child's local rotation each update, so the
 * child matches its parent's orientation.
 */
using UnityEngine;

namespace Melvorio
{
    public class FaceCameraFX : GameFX
    {
        public Vector3 rotateAlongAxis;
        public Transform rotate;
        public override void upd (float dt_f)
        {
            base.upd (dt_f);
            rotate.localRotation = Quaternion.identity;
        }      
    }
}
