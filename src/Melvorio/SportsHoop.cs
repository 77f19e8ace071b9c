/*
 * Drives a hoop that reports its goal segment and spins faster when a goal event for its team
 * arrives. GetGoal builds a HoopGoal from the two edge transforms, and gizmos draw the goal
 * direction and bounds in the editor. Awake and OnDestroy pair the impact-event subscription;
 * Start records the spinner's resting speeds, which goal events multiply and Update eases back
 * down.
 */
using UnityEngine;

namespace Melvorio
{
    public class SportsHoop : MonoBehaviour
    {
        public bool rightHandTeam = false;
        public Transform hoopEdgeA = null;
        public Transform hoopEdgeB = null;
        public struct HoopGoal
        {
            public AABB2D bbox;
            public Vector2 a;
            public Vector2 b;
            public Vector2 goalDir;
            public bool rightHandTeam;
            /// <summary>
            /// The bounding box covers both edge points, and goalDir is the normalized
            /// perpendicular of the segment from A to B.
            /// </summary>
            public HoopGoal(Vector2 A, Vector2 B, bool rightHand)
            {
                a = A;
                b = B;
                bbox = AABB2D.Default;
                bbox.Include(a, b);
                goalDir = (b - a).OrthoV2().normalized;
                rightHandTeam = rightHand;
            }
        }

        private RotateObject goalSpinner = null;

        private void Awake()
        {
            // Registered in Awake and removed in OnDestroy, so a destroyed hoop no longer receives
            // impact callbacks.
            GameImpactEvents.AddReactor(ListenForGoals);
        }
        private void OnDestroy()
        {
            GameImpactEvents.RemoveReactor(ListenForGoals);
        }
        public HoopGoal GetGoal()
        {
            return new HoopGoal(hoopEdgeA.position, hoopEdgeB.position, rightHandTeam);
        }
        private void OnDrawGizmos()
        {
            if (hoopEdgeA != null && hoopEdgeB != null)
            {
                var between = (hoopEdgeB.position - hoopEdgeA.position);
                Vector3 towards = ((Vector2)between).OrthoV2().normalized;
                Vector3 center = transform.position;
                // Draws an arrow 4 units long through the hoop's center along the goal direction,
                // blue for the right-hand team and red otherwise.
                GizmosUtility.DrawGizmoArrow(center - (towards * 2f), center + (towards * 2f), rightHandTeam ? Color.blue : Color.red);
                if (Application.isPlaying)
                {
                    var bb = AABB2D.Default;
                    bb.Include(hoopEdgeA.position, hoopEdgeB.position);
                    GizmosUtility.DrawBox(bb.topl, bb.botr, Color.yellow);
                }
            }
        }

        private Vector3 spinBase = Vector3.zero;
        private void Start()
        {
            goalSpinner = GetComponentInChildren<RotateObject>();
            if (goalSpinner != null)
            {
                // Resting speeds are recorded once here; goal events and Update scale and restore
                // relative to them.
                spinBase = new Vector3(goalSpinner.rotationSpeedX, goalSpinner.rotationSpeedY, goalSpinner.rotationSpeedZ);
            }
        }
        private void ListenForGoals(GameImpactEvents.Impact i)
        {
            if (i.t == GameImpactEvents.ImpactType.Goal)
            {
                // Right-hand hoops react to team index 0 and the others to index 1.
                if (i.teamIndex == (this.rightHandTeam ? 0 : 1))
                {
                    if (goalSpinner != null)
                    {
                        goalSpinner.rotationSpeedX = spinBase.x * 100;
                        goalSpinner.rotationSpeedY = spinBase.y * 100;
                        goalSpinner.rotationSpeedZ = spinBase.z * 100;
                    }
                }

            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if(goalSpinner != null) {
                // Each axis moves toward its base by max(10, |difference|) per second, which
                // shrinks the gap roughly in proportion to its size and then finishes at a steady
                // 10. For example, a base of 30 boosted to 3000 closes about 47.5 in one
                // 0.016-second frame.
                goalSpinner.rotationSpeedX = Mathf.MoveTowards(goalSpinner.rotationSpeedX, spinBase.x, Mathf.Max(10f, Mathf.Abs(goalSpinner.rotationSpeedX-spinBase.x) * 1f) * dt);
                goalSpinner.rotationSpeedY = Mathf.MoveTowards(goalSpinner.rotationSpeedY, spinBase.y, Mathf.Max(10f, Mathf.Abs(goalSpinner.rotationSpeedY-spinBase.y) * 1f) * dt);
                goalSpinner.rotationSpeedZ = Mathf.MoveTowards(goalSpinner.rotationSpeedZ, spinBase.z, Mathf.Max(10f, Mathf.Abs(goalSpinner.rotationSpeedZ-spinBase.z) * 1f) * dt);
            }
        }
    }
}
