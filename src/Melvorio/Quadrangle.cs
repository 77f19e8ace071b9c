using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A diamond-shaped collision quad given by its top, bottom, left and right points (y up),
    /// with the sides running top, right, bottom, left.
    /// </summary>
    public class Quadrangle
    {
        public Vector2 top;
        public Vector2 bottom;
        public Vector2 left;
        public Vector2 right;

        public Vector2 mid
        {
            get { return (top + bottom + left + right) * 0.25f; }
        }

        public void Set(Vector2 top, Vector2 bottom, Vector2 left, Vector2 right)
        {
            this.top = top;
            this.bottom = bottom;
            this.left = left;
            this.right = right;
        }

        public void CopyPts(Quadrangle q)
        {
            Set(q.top, q.bottom, q.left, q.right);
        }

        public void Move(Vector2 v)
        {
            top += v;
            bottom += v;
            left += v;
            right += v;
        }

        public bool Inside(Vector2 p)
        {
            return VectorUtility.PointInTriangle(p, top, right, bottom) || VectorUtility.PointInTriangle(p, bottom, left, top);
        }

        /// <summary>
        /// True when the segment a-b has an end inside the quad or crosses one of its sides.
        /// </summary>
        public bool TouchLine(Vector2 a, Vector2 b)
        {
            Vector2 i0, i1;
            return Inside(a) || Inside(b)
                || LineMath.intersect2D_2Segments(a, b, top, right, out i0, out i1) > 0
                || LineMath.intersect2D_2Segments(a, b, right, bottom, out i0, out i1) > 0
                || LineMath.intersect2D_2Segments(a, b, bottom, left, out i0, out i1) > 0
                || LineMath.intersect2D_2Segments(a, b, left, top, out i0, out i1) > 0;
        }

        /// <summary>
        /// Extent of the quad along dir (a unit vector).
        /// </summary>
        public float ThicknessInDir(Vector2 dir)
        {
            float t = Vector2.Dot(top, dir), b = Vector2.Dot(bottom, dir), l = Vector2.Dot(left, dir), r = Vector2.Dot(right, dir);
            return Mathf.Max(Mathf.Max(t, b), Mathf.Max(l, r)) - Mathf.Min(Mathf.Min(t, b), Mathf.Min(l, r));
        }

        public void LineNE(ref LineMath.LineSegment seg)
        {
            seg.Set(top, right);
        }

        public void LineSE(ref LineMath.LineSegment seg)
        {
            seg.Set(right, bottom);
        }

        public void LineSW(ref LineMath.LineSegment seg)
        {
            seg.Set(bottom, left);
        }

        public void LineNW(ref LineMath.LineSegment seg)
        {
            seg.Set(left, top);
        }

        /// <summary>
        /// The point of the quad furthest along dir.
        /// </summary>
        public Vector2 GetPullPoint(Vector2 dir)
        {
            Vector2 best = top;
            if (Vector2.Dot(bottom, dir) > Vector2.Dot(best, dir)) best = bottom;
            if (Vector2.Dot(left, dir) > Vector2.Dot(best, dir)) best = left;
            if (Vector2.Dot(right, dir) > Vector2.Dot(best, dir)) best = right;
            return best;
        }
    }
}
