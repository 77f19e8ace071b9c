/*
 * Finds where two 2D segments meet, covering crossing, parallel, collinear and zero-length cases.
 * Each case is decided from 2D cross products (Perp) and sets I0, plus I1 for an overlap. Outputs
 * that the return value does not cover stay at zero.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// 2D segment math. intersect2D_2Segments is the classic segment-segment test: 0 for no
    /// contact, 1 for a single point (I0), 2 for a collinear overlap from I0 to I1.
    /// </summary>
    public static class LineMath
    {
        /// <summary>
        /// Only the near-parallel test uses this tolerance; the collinear test right after it
        /// compares cross products to exactly 0.
        /// </summary>
        const float SmallNum = 0.00000001f;

        public struct LineSegment
        {
            public Vector2 P0;
            public Vector2 P1;

            public LineSegment(Vector2 p0, Vector2 p1)
            {
                P0 = p0;
                P1 = p1;
            }

            public void Set(Vector2 p0, Vector2 p1)
            {
                P0 = p0;
                P1 = p1;
            }
        }

        /// <summary>
        /// 2D cross product: zero when u and v are parallel, with a sign that tells which side of u
        /// the vector v lies on.
        /// </summary>
        static float Perp(Vector2 u, Vector2 v)
        {
            return u.x * v.y - u.y * v.x;
        }

        public static int intersect2D_2Segments(LineSegment s1, LineSegment s2, out Vector2 I0, out Vector2 I1)
        {
            return intersect2D_2Segments(s1.P0, s1.P1, s2.P0, s2.P1, out I0, out I1);
        }

        public static int intersect2D_2Segments(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1, out Vector2 I0, out Vector2 I1)
        {
            Vector2 u = a1 - a0;
            Vector2 v = b1 - b0;
            Vector2 w = a0 - b0;
            // D is zero for parallel directions, and also when either segment has zero length.
            float D = Perp(u, v);
            I0 = Vector2.zero;
            I1 = Vector2.zero;
            if (Mathf.Abs(D) < SmallNum)
            {
                // Parallel: only collinear segments can meet.
                if (Perp(u, w) != 0 || Perp(v, w) != 0)
                {
                    return 0;
                }
                float du = Vector2.Dot(u, u);
                float dv = Vector2.Dot(v, v);
                // Both segments are points, so they meet only when they are equal.
                if (du == 0 && dv == 0)
                {
                    if (a0 != b0)
                    {
                        return 0;
                    }
                    I0 = a0;
                    return 1;
                }
                // The first segment is a point already known to lie on the second's line, so only
                // its extent is checked.
                if (du == 0)
                {
                    if (!InSegment(a0, b0, b1))
                    {
                        return 0;
                    }
                    I0 = a0;
                    return 1;
                }
                if (dv == 0)
                {
                    if (!InSegment(b0, a0, a1))
                    {
                        return 0;
                    }
                    I0 = b0;
                    return 1;
                }
                // Collinear: the overlap in parameters of the second segment.
                Vector2 w2 = a1 - b0;
                // t0 and t1 place a0 and a1 along the second segment, with 0 at b0 and 1 at b1; x
                // is used unless v is vertical. Example: a (0,0)-(2,0) and b (1,0)-(3,0) give t0
                // -0.5 and t1 0.5, clamped to 0 and 0.5, so I0 is (1,0), I1 is (2,0) and the
                // result is 2.
                float t0, t1;
                if (v.x != 0)
                {
                    t0 = w.x / v.x;
                    t1 = w2.x / v.x;
                }
                else
                {
                    t0 = w.y / v.y;
                    t1 = w2.y / v.y;
                }
                // Sorted because the first segment may run opposite to the second.
                if (t0 > t1)
                {
                    float t = t0;
                    t0 = t1;
                    t1 = t;
                }
                if (t0 > 1 || t1 < 0)
                {
                    return 0;
                }
                t0 = t0 < 0 ? 0 : t0;
                t1 = t1 > 1 ? 1 : t1;
                I0 = b0 + t0 * v;
                // Touching only at one end leaves t0 equal to t1, which is reported as a single
                // point.
                if (t0 == t1)
                {
                    return 1;
                }
                I1 = b0 + t1 * v;
                return 2;
            }
            // sI is the position along the first segment and tI along the second; both include
            // their endpoints. Example: (0,0)-(2,2) against (0,2)-(2,0) gives D -8, sI 0.5 and tI
            // 0.5, so I0 is (1,1).
            float sI = Perp(v, w) / D;
            if (sI < 0 || sI > 1)
            {
                return 0;
            }
            float tI = Perp(u, w) / D;
            if (tI < 0 || tI > 1)
            {
                return 0;
            }
            I0 = a0 + sI * u;
            return 1;
        }

        // p is known to be collinear with s0-s1.
        static bool InSegment(Vector2 p, Vector2 s0, Vector2 s1)
        {
            // Tests the x range unless the segment is vertical, then the y range. Both orders of
            // s0 and s1 are accepted.
            if (s0.x != s1.x)
            {
                return (s0.x <= p.x && p.x <= s1.x) || (s0.x >= p.x && p.x >= s1.x);
            }
            return (s0.y <= p.y && p.y <= s1.y) || (s0.y >= p.y && p.y >= s1.y);
        }
    }
}
