using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Reports where this object moved since the last update as a segment, for the environment
    /// effect spawners. Registers itself while enabled.
    /// </summary>
    public class EnvironmentFXMovement : MonoBehaviour
    {
        private static List<EnvironmentFXMovement> activeMovements = new List<EnvironmentFXMovement>();
        private static EnvironmentFXMovement[] movementListCache;
        private static bool dirtyCacheList = false;

        public static EnvironmentFXMovement[] ActiveMovements
        {
            get
            {
                if (dirtyCacheList || movementListCache == null)
                {
                    dirtyCacheList = false;
                    movementListCache = activeMovements.ToArray();
                }
                return movementListCache;
            }
        }

        LineMath.LineSegment line;
        bool placed;

        public LineMath.LineSegment Line
        {
            get { return line; }
        }

        /// <summary>
        /// True once the object has moved since the previous update.
        /// </summary>
        public bool CountMeIn
        {
            get { return line.P0 != line.P1; }
        }

        public void UpdateLine()
        {
            Vector2 now = transform.position;
            line.Set(placed ? line.P1 : now, now);
            placed = true;
        }

        private void OnEnable()
        {
            placed = false;
            if (!activeMovements.Contains(this))
            {
                dirtyCacheList = true;
                activeMovements.Add(this);
            }
        }

        private void OnDisable()
        {
            if (activeMovements.Remove(this))
            {
                dirtyCacheList = true;
            }
        }
    }
}
