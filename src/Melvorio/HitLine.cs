using System;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Sphere track checking
    /// </summary>
    [Serializable]
    public struct HitLine
    {
        public float radius;
        //a start a finish track for this sphere
        public Vector3 p0, p1;

        /// <summary>
        /// checks if the hitline is touching a point
        /// </summary>
        public bool CheckClip(Vector3 pt )
        {
            // Capsule test: the distance from the point to the segment p0–p1, against the radius.
            float dist = CapColMath.LineToPointDistance(pt, p0, p1);
            return dist <= radius;
        }

        public bool CheckClip(HitLine hl)
        {
            // Two capsules touch when their segments come closer than the sum of their radii.
            return CapColMath.LineDistance(p0, p1, hl.p0, hl.p1) <= radius + hl.radius;
        }
    }
}
