/*
 * Turns its own transform toward a target and fades a RotationConstraint's weight in or out. Each
 * upd slerps the rotation while look-at is on and a target is set, reapplies the offset, then
 * steps the weight. EnableLookAt first captures the constrained transform's current angles as its
 * rest rotation. Once the weight has faded out, the constrained transform is snapped to this
 * transform's angles minus the offset and the constraint is switched off.
 */
using UnityEngine;
using UnityEngine.Animations;

namespace Melvorio
{
    public class DutchmanJointRotator : UpdateMe
    {
        [SerializeField]
        private RotationConstraint rotConstraint;

        [SerializeField]
        private float _maxRotationWeight = 0.6f;

        [SerializeField]
        private float MovementSpeed = 0.03f;

        [SerializeField]
        private Vector3 _rotationOffset = new Vector3(0f, 0f, 0f);

        private GameObject currentTarget;

        private float _interpTime = 200f;

        private Transform rotConstraintTransform;

        private Vector3 originalRotAtRest;

        private bool _lookAtEnabled;

        private void Start()
        {
            originalRotAtRest = rotConstraint.rotationAtRest;
        }

        public override void upd(float dt)
        {
            if (_lookAtEnabled && currentTarget != null)
            {
                Quaternion b = Quaternion.LookRotation(currentTarget.transform.position - base.transform.position);
                // MovementSpeed * dt is the slerp fraction per call: 0.03 with dt 1 closes 3% of
                // the remaining angle each tick.
                base.transform.rotation = Quaternion.Slerp(base.transform.rotation, b, MovementSpeed * dt);
            }
            rotConstraint.rotationOffset = _rotationOffset;
            AdjustConstraintWeight(dt);
        }

        public void SetTarget(GameObject newTarget)
        {
            currentTarget = newTarget;
        }

        public void EnableLookAt()
        {
            rotConstraint.rotationAtRest = rotConstraint.transform.localEulerAngles;
            _lookAtEnabled = true;
        }

        public void DisableLookAt()
        {
            _lookAtEnabled = false;
        }

        private void AdjustConstraintWeight(float delta)
        {
            if (_lookAtEnabled)
            {
                rotConstraint.constraintActive = true;
                if (rotConstraint.weight < _maxRotationWeight)
                {
                    // The weight moves by max / _interpTime per unit of dt: 0.6 / 200 = 0.003, so
                    // a full fade takes 200 units of dt. A step may pass the maximum, and the next
                    // call sets it back to the maximum.
                    rotConstraint.weight += _maxRotationWeight / _interpTime * delta;
                }
                else
                {
                    rotConstraint.weight = _maxRotationWeight;
                }
            }
            else if (rotConstraint.weight > 0f)
            {
                rotConstraint.constraintActive = true;
                rotConstraint.weight -= _maxRotationWeight / _interpTime * delta;
            }
            else
            {
                rotConstraint.transform.localEulerAngles = base.transform.localEulerAngles - rotConstraint.rotationOffset;
                rotConstraint.constraintActive = false;
            }
        }
    }
}
