/*
 * Computes distances and closest points between 3D line segments and points. LineDistance and
 * FindSegmentBetweenSegments run the same clamped closest-point solve. The first returns the gap
 * length and the second returns the two closest points. LineToPointDistance projects a point onto
 * a segment and falls back to the nearer end, and the Sqr variants skip the square root. Every
 * method is static and keeps no state.
 */
using UnityEngine;
namespace Melvorio
{
    public class CapColMath
    {
		/// <summary>
		/// Returns the shortest distance between segment a0-a1 and segment b0-b1 by choosing a
		/// parameter in [0,1] on each segment. Example: a0=(0,0,0), a1=(2,0,0), b0=(1,1,0),
		/// b1=(1,1,2) give t0=8 over T=16, so 0.5 on A, and s1=0, so 0 on B. The closest points are
		/// (1,0,0) and (1,1,0), a distance of 1.
		/// </summary>
		public static float LineDistance(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1)
		{
            // Zero-length segments go to the point helpers first, because the solve below divides
            // by squared lengths; Unity's Vector3 == treats nearly equal vectors as equal.
            if (a0 == a1)
            {
                //a point
                if (b0 == b1)
                {
                    //both points
                    if (a0 == b0)
                    {
                        return 0;
                    }
                    return PointToPointDistance(a0, b0);
                }
                else
                {
                    return LineToPointDistance(a0, b0, b1);
                }
            }
            else if (b0 == b1)
            {
                return LineToPointDistance(b0, a0, a1);
            }
            // With a and b the directions and c the offset between the starts, d and f are squared
            // lengths, e couples the directions, and g and h project c onto each one. T=d*f-e*e is
            // zero only for parallel directions.
            Vector3 a = a1 - a0;
            Vector3 b = b1 - b0;
            Vector3 c = a0 - b0;
            float d = Vector3.Dot(a, a);
            float e = Vector3.Dot(a, b);
            float f = Vector3.Dot(b, b);
            float g = Vector3.Dot(a, c);
            float h = Vector3.Dot(b, c);
            float T = d * f - e * e;
            float t0, t1;
            float div0 = T;
            float s0, s1;
            float div1 = T;
            // Parallel or nearly so, any point pairs equally well, so A is pinned at its start (0
            // over 1) and B takes h/f, the projection of a0.
            if (T < 0.00000001f)
            {
                t0 = 0;
                div0 = 1;
                s1 = h;
                div1 = f;
            }
            else
            {
                // These are the unconstrained numerators over T; if A's falls outside [0,T] it is
                // pinned to that end, and B is re-projected, (h+e)/f being B's projection of a1.
                t0 = e * h - f * g;
                s1 = d * h - e * g;
                if (t0 < 0)
                {
                    t0 = 0;
                    s1 = h;
                    div1 = f;
                }
                else if (t0 > div0)
                {
                    t0 = div0;
                    s1 = h + e;
                    div1 = f;
                }
            }
            // If B's value leaves [0,1] it is pinned to that end and A is re-projected onto that
            // end point, -g/d for b0 or (e-g)/d for b1, itself clamped to [0,1].
            if (s1 < 0)
            {
                s1 = 0;
                if (-g < 0)
                {
                    t0 = 0;
                }
                else if (-g > d)
                {
                    t0 = div0;
                }
                else
                {
                    t0 = -g;
                    div0 = d;
                }
            }
            else if (s1 > div1)
            {
                s1 = div1;
                if (-g + e < 0)
                {
                    t0 = 0;
                }
                else if (-g + e > d)
                {
                    t0 = div0;
                }
                else
                {
                    t0 = -g + e;
                    div0 = d;
                }
            }
            //floating pt issues
            s0 = Mathf.Abs(t0) < 0.00000001f ? 0 : t0 / div0;
            // As with s0 above, a numerator within 1e-8 of zero gives parameter 0 without
            // dividing, so zero over zero cannot occur.
            t1 = Mathf.Abs(s1) < 0.00000001f ? 0 : s1 / div1;
            // final dist
            return ((c + s0 * a) - (t1 * b)).magnitude;
        
        }

        /// <summary>
        /// Same clamped solve as LineDistance, but it outputs the closest point on each segment, s0
        /// on a0-a1 and s1 on b0-b1. It has no zero-length checks; a degenerate segment makes T and
        /// its own squared length zero, and the final snap to 0 puts that segment's point at its
        /// start.
        /// </summary>
        public static void FindSegmentBetweenSegments(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1,
            out Vector3 s0, out Vector3 s1)
        {
            s0 = a0;
            s1 = b0;
            Vector3 a = a1 - a0;
            Vector3 b = b1 - b0;
            Vector3 c = a0 - b0;
            float d = Vector3.Dot(a, a);
            float e = Vector3.Dot(a, b);
            float f = Vector3.Dot(b, b);
            float g = Vector3.Dot(a, c);
            float h = Vector3.Dot(b, c);
            float T = d * f - e * e;
            float t0, t1;
            float div0 = T;
            float s0P, s1P;
            float div1 = T;
            if (T < 0.00000001f)
            {
                t0 = 0;
                div0 = 1;
                s1P = h;
                div1 = f;
            }
            else
            {
                t0 = e * h - f * g;
                s1P = d * h - e * g;
                if (t0 < 0)
                {
                    t0 = 0;
                    s1P = h;
                    div1 = f;
                }
                else if (t0 > div0)
                {
                    t0 = div0;
                    s1P = h + e;
                    div1 = f;
                }
            }
            if (s1P < 0)
            {
                s1P = 0;
                if (-g < 0)
                {
                    t0 = 0;
                }
                else if (-g > d)
                {
                    t0 = div0;
                }
                else
                {
                    t0 = -g;
                    div0 = d;
                }
            }
            else if (s1P > div1)
            {
                s1P = div1;
                if (-g + e < 0)
                {
                    t0 = 0;
                }
                else if (-g + e > d)
                {
                    t0 = div0;
                }
                else
                {
                    t0 = -g + e;
                    div0 = d;
                }
            }
            //floating pt issues
            s0P = Mathf.Abs(t0) < 0.00000001f ? 0 : t0 / div0;
            t1 = Mathf.Abs(s1P) < 0.00000001f ? 0 : s1P / div1;
            // vector computed...
            s0 = a0 + s0P * a;
            s1 = b0 + t1 * b;
        }
		/// <summary>
		/// Distance from point a0 to segment b0-b1, with c1/c2 the projection parameter along v; at
		/// or below 0 it uses b0, at or above 1 it uses b1. Example: a0=(1,1,0), b0=(0,0,0),
		/// b1=(2,0,0) give c1=2, c2=4, foot (1,0,0), distance 1. A zero-length segment gives c1=0
		/// and the distance to b0.
		/// </summary>
		public static float LineToPointDistance(Vector3 a0, Vector3 b0, Vector3 b1)
        {
            // a point is a line
            if (a0 == b0 || a0 == b1)
            {
                return 0;
            }
            // b is a line
            Vector3 v = b1 - b0;
            //where our perpendicular lies on the line b
            float c1 = Vector3.Dot((a0 - b0), v);
            if (c1 <= 0)
            {
                //and the projected point on the line is 0
                return PointToPointDistance(a0, b0);
            }
            float c2 = Vector3.Dot(v, v);
            if (c2 <= c1)
            {
                //it's being projected off the line, so distance from b1
                return PointToPointDistance(a0, b1);
            }
            //where the perpendicular intersects the line
            float b = c1 / c2;
            Vector3 Pb = b0 + b * v;
            return PointToPointDistance(a0, Pb);
        }
        public static float PointToPointDistance(Vector3 a0, Vector3 b0)
        {
            return (b0 - a0).magnitude;
        }
		/// <summary>
		/// Same projection and clamping, returning the squared distance so distance comparisons
		/// skip the square root.
		/// </summary>
		public static float LineToPointDistanceSqr(Vector3 a0, Vector3 b0, Vector3 b1)
		{
			// a point is a line
			if (a0 == b0 || a0 == b1)
			{
				return 0;
			}
			// b is a line
			Vector3 v = b1 - b0;
			//where our perpendicular lies on the line b
			float c1 = Vector3.Dot((a0 - b0), v);
			if (c1 <= 0)
			{
				//and the projected point on the line is 0
				return PointToPointDistanceSqr(a0, b0);
			}
			float c2 = Vector3.Dot(v, v);
			if (c2 <= c1)
			{
				//it's being projected off the line, so distance from b1
				return PointToPointDistanceSqr(a0, b1);
			}
			//where the perpendicular intersects the line
			float b = c1 / c2;
			Vector3 Pb = b0 + b * v;
			return PointToPointDistanceSqr(a0, Pb);
		}
		public static float PointToPointDistanceSqr(Vector3 a0, Vector3 b0)
		{
			return (b0 - a0).sqrMagnitude;
		}
    }
}
