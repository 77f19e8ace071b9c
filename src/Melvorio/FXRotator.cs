/*
 * Each Update sets the object's z rotation to the angle of the vector from its position toward
 * _originVector, plus angleOffset.
 */
using UnityEngine;

namespace Melvorio
{
    public class FXRotator : UpdateMe
    {
        public float angleOffset = -90f;
        Vector3 _originVector;

        private void Update()
        {
            Vector3 diff = (_originVector) - transform.position;
            diff = diff.normalized;
            // For example, a target directly above gives atan2(1,0) = 90 degrees, and the default
            // offset of -90 gives a z rotation of 0.
            float rot_z = Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;
            transform.eulerAngles = new Vector3(0f, 0f, rot_z + angleOffset);
        }
    }
}
