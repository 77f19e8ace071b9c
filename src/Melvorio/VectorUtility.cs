// The game's 2D/3D vector helpers. Angles are in degrees, counter-clockwise; "left" of a line a->b is positive.
using System;
using UnityEngine;

namespace Melvorio
{
    public static class VectorUtility
    {
        // The vector turned a quarter counter-clockwise.
        public static Vector2 OrthoV2(this Vector2 v)
        {
            return new Vector2(-v.y, v.x);
        }

        public static Vector2 Rotate(Vector2 v, float degrees)
        {
            double rad = degrees * Math.PI / 180.0;
            float cos = (float)Math.Cos(rad);
            float sin = (float)Math.Sin(rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        // Mirrors v on the surface of normal when it points into the surface; otherwise v is kept.
        public static Vector2 ReflectAway(Vector2 v, Vector2 normal)
        {
            float nn = normal.x * normal.x + normal.y * normal.y;
            float d = v.x * normal.x + v.y * normal.y;
            if (d >= 0f || nn == 0f)
            {
                return v;
            }
            float k = 2f * d / nn;
            return new Vector2(v.x - k * normal.x, v.y - k * normal.y);
        }

        // 1 when p lies left of the line a->b, -1 when right, 0 on it.
        public static int Sign(Vector2 a, Vector2 b, Vector2 p)
        {
            float cross = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
            return cross > 0f ? 1 : cross < 0f ? -1 : 0;
        }

        // Edges count as inside; either winding works.
        public static bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            int s1 = Sign(a, b, p);
            int s2 = Sign(b, c, p);
            int s3 = Sign(c, a, p);
            bool anyNeg = s1 < 0 || s2 < 0 || s3 < 0;
            bool anyPos = s1 > 0 || s2 > 0 || s3 > 0;
            return !(anyNeg && anyPos);
        }

        // Merges two offsets axis by axis, keeping the larger one of each, instead of adding them.
        public static Vector3 PushOut(Vector3 a, Vector3 b)
        {
            return new Vector3(
                Math.Abs(b.x) > Math.Abs(a.x) ? b.x : a.x,
                Math.Abs(b.y) > Math.Abs(a.y) ? b.y : a.y,
                Math.Abs(b.z) > Math.Abs(a.z) ? b.z : a.z);
        }

        // Quadratic Bezier through p0 and p2 with control point p1.
        public static Vector3 GetBezierPoint(Vector3 p0, Vector3 p1, Vector3 p2, float t)
        {
            float u = 1f - t;
            return p0 * (u * u) + p1 * (2f * u * t) + p2 * (t * t);
        }

        // Chaikin corner cutting, repeated iterations times; the end points stay.
        public static Vector3[] ChaikinCurve(Vector3[] points, int iterations)
        {
            for (int it = 0; it < iterations && points.Length > 2; it++)
            {
                var next = new Vector3[(points.Length - 1) * 2];
                next[0] = points[0];
                for (int i = 0; i < points.Length - 1; i++)
                {
                    if (i > 0)
                    {
                        next[i * 2] = points[i] * 0.75f + points[i + 1] * 0.25f;
                    }
                    if (i < points.Length - 2)
                    {
                        next[i * 2 + 1] = points[i] * 0.25f + points[i + 1] * 0.75f;
                    }
                }
                next[next.Length - 1] = points[points.Length - 1];
                points = next;
            }
            return points;
        }
    }
}
