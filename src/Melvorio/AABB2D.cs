using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Axis-aligned box with y up: topl is the left/top corner, botr the right/bottom one. Default
    /// is inverted (empty), so the first Include sets it. Edges count as inside.
    /// </summary>
    public struct AABB2D
    {
        public Vector2 topl;
        public Vector2 botr;

        public AABB2D(float top, float bottom, float left, float right)
        {
            topl = new Vector2(left, top);
            botr = new Vector2(right, bottom);
        }

        public static AABB2D Default
        {
            get { return new AABB2D(float.MinValue, float.MaxValue, float.MaxValue, float.MinValue); }
        }

        public Vector2 center { get { return (topl + botr) * 0.5f; } }
        public float width { get { return botr.x - topl.x; } }
        public float height { get { return topl.y - botr.y; } }
        public Vector2 topr { get { return new Vector2(botr.x, topl.y); } }
        public Vector2 botl { get { return new Vector2(topl.x, botr.y); } }
        // Midpoints of the left, right and bottom sides.
        public Vector2 left { get { return new Vector2(topl.x, (topl.y + botr.y) * 0.5f); } }
        public Vector2 right { get { return new Vector2(botr.x, (topl.y + botr.y) * 0.5f); } }
        public Vector2 bottom { get { return new Vector2((topl.x + botr.x) * 0.5f, botr.y); } }

        public void Reset()
        {
            this = Default;
        }

        public void Include(Vector2 p)
        {
            topl.x = Mathf.Min(topl.x, p.x);
            topl.y = Mathf.Max(topl.y, p.y);
            botr.x = Mathf.Max(botr.x, p.x);
            botr.y = Mathf.Min(botr.y, p.y);
        }

        public void Include(Vector2 a, Vector2 b)
        {
            Include(a);
            Include(b);
        }

        // Side by side, so an empty box adds nothing.
        public void Include(AABB2D b)
        {
            IncludeOnlyX(b);
            topl.y = Mathf.Max(topl.y, b.topl.y);
            botr.y = Mathf.Min(botr.y, b.botr.y);
        }

        public void IncludeOnlyX(AABB2D b)
        {
            topl.x = Mathf.Min(topl.x, b.topl.x);
            botr.x = Mathf.Max(botr.x, b.botr.x);
        }

        public void Include(Quadrangle q)
        {
            Include(q.top, q.bottom);
            Include(q.left, q.right);
        }

        public void Include(Quadrangle a, Quadrangle b)
        {
            Include(a);
            Include(b);
        }

        public bool Intersects(AABB2D b)
        {
            return topl.x <= b.botr.x && botr.x >= b.topl.x && botr.y <= b.topl.y && topl.y >= b.botr.y;
        }

        public bool Inside(Vector2 p)
        {
            return p.x >= topl.x && p.x <= botr.x && p.y <= topl.y && p.y >= botr.y;
        }

        public void Grow(float d)
        {
            GrowH(d);
            GrowV(d);
        }

        public void GrowH(float d)
        {
            topl.x -= d;
            botr.x += d;
        }

        public void GrowV(float d)
        {
            topl.y += d;
            botr.y -= d;
        }

        public void Move(Vector2 v)
        {
            topl += v;
            botr += v;
        }

        /// <summary>
        /// Gap along x to b: positive when b lies to the right, negative to the left, 0 on overlap.
        /// </summary>
        public float XdistTo(AABB2D b)
        {
            if (b.topl.x > botr.x)
            {
                return b.topl.x - botr.x;
            }
            if (b.botr.x < topl.x)
            {
                return b.botr.x - topl.x;
            }
            return 0f;
        }

        /// <summary>
        /// Gap along y to b: positive when b lies above, negative below, 0 on overlap.
        /// </summary>
        public float YdistTo(AABB2D b)
        {
            if (b.botr.y > topl.y)
            {
                return b.botr.y - topl.y;
            }
            if (b.topl.y < botr.y)
            {
                return b.topl.y - botr.y;
            }
            return 0f;
        }

        public float DistanceTo(AABB2D b)
        {
            return new Vector2(XdistTo(b), YdistTo(b)).magnitude;
        }

        public bool IntersectsLineSegment(LineMath.LineSegment l)
        {
            return IntersectsLineSegment(l.P0, l.P1);
        }

        public bool IntersectsLineSegment(Vector2 p0, Vector2 p1)
        {
            bool in0, in1;
            Vector2 ip0, ip1;
            return IntersectsLineSegment(p0, p1, out in0, out in1, out ip0, out ip1);
        }

        public bool IntersectsLineSegment(LineMath.LineSegment l, out bool p0Inside, out bool p1Inside, out Vector2 ip0, out Vector2 ip1)
        {
            return IntersectsLineSegment(l.P0, l.P1, out p0Inside, out p1Inside, out ip0, out ip1);
        }

        /// <summary>
        /// Clips the segment to the box (Liang-Barsky). p0Inside/p1Inside tell whether the ends lie
        /// in the box; ip0 is where the segment enters it (P0 itself when inside), ip1 where it
        /// leaves (P1 itself when inside).
        /// </summary>
        public bool IntersectsLineSegment(Vector2 p0, Vector2 p1, out bool p0Inside, out bool p1Inside, out Vector2 ip0, out Vector2 ip1)
        {
            p0Inside = Inside(p0);
            p1Inside = Inside(p1);
            Vector2 d = p1 - p0;
            float t0 = 0f;
            float t1 = 1f;
            bool hit = Clip(-d.x, p0.x - topl.x, ref t0, ref t1) && Clip(d.x, botr.x - p0.x, ref t0, ref t1)
                && Clip(-d.y, p0.y - botr.y, ref t0, ref t1) && Clip(d.y, topl.y - p0.y, ref t0, ref t1);
            ip0 = p0 + d * t0;
            ip1 = p0 + d * t1;
            return hit;
        }

        static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            if (p == 0f)
            {
                return q >= 0f;
            }
            float r = q / p;
            if (p < 0f)
            {
                if (r > t1)
                {
                    return false;
                }
                if (r > t0)
                {
                    t0 = r;
                }
            }
            else
            {
                if (r < t0)
                {
                    return false;
                }
                if (r < t1)
                {
                    t1 = r;
                }
            }
            return true;
        }
    }
}
