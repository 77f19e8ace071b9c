using UnityEngine;

namespace Melvorio
{
    public class Triangle
    {
        public Vector2 a;
        public Vector2 b;
        public Vector2 c;

        public void Set(Vector2 a, Vector2 b, Vector2 c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }

        public bool Inside(Vector2 p)
        {
            return VectorUtility.PointInTriangle(p, a, b, c);
        }

        /// <summary>
        /// True when the segment p0-p1 has an end inside the triangle or crosses one of its sides.
        /// </summary>
        public bool TouchLine(Vector2 p0, Vector2 p1)
        {
            Vector2 i0, i1;
            return Inside(p0) || Inside(p1)
                || LineMath.intersect2D_2Segments(p0, p1, a, b, out i0, out i1) > 0
                || LineMath.intersect2D_2Segments(p0, p1, b, c, out i0, out i1) > 0
                || LineMath.intersect2D_2Segments(p0, p1, c, a, out i0, out i1) > 0;
        }
    }
}
