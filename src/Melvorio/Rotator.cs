/*
 * Spins the object continuously about a fixed axis at a set rate in degrees per second, relative
 * to its local rotation at Awake.
 */
namespace Melvorio
{
    using UnityEngine;

    public class Rotator : MonoBehaviour
    {
        private float angle;
        private Quaternion startRot;
        [SerializeField] private Vector3 _axis = Vector3.forward;
        [SerializeField] private float _speed = 90f;


        private void Awake()
        {
            this.startRot = this.transform.localRotation;
        }
        private void Update()
        {
            this.angle += this._speed * Time.deltaTime;
            // Rebuilding from the stored start rotation each frame makes the axis relative to the
            // initial pose; the angle grows without wrapping.
            this.transform.localRotation = this.startRot * Quaternion.AngleAxis(this.angle, this._axis);
        }
    }
}
