// Stand-in for UnityEngine's 2D colliders (Unity is not available here): they hold their shape, and
// UnityStandIn.Physics2DStep tests them for overlap in world space to raise the trigger messages.
using System;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;

        // World-space shape: a circle (points null) or a polyline, closed for polygons.
        internal virtual bool WorldShape(out Vector2 center, out float radius, out Vector2[] points, out bool closed)
        {
            center = Vector2.zero;
            radius = 0f;
            points = null;
            closed = false;
            return false;
        }

        internal Vector2[] ToWorld(Vector2[] local)
        {
            var world = new Vector2[local.Length];
            for (int i = 0; i < local.Length; i++)
            {
                world[i] = transform.TransformPoint(local[i] + offset);
            }
            return world;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal override bool WorldShape(out Vector2 center, out float radius, out Vector2[] points, out bool closed)
        {
            Vector3 scale = transform.lossyScale;
            center = transform.TransformPoint(offset);
            radius = this.radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.y));
            points = null;
            closed = false;
            return true;
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        public Vector2[] points = new Vector2[0];

        internal override bool WorldShape(out Vector2 center, out float radius, out Vector2[] points, out bool closed)
        {
            center = Vector2.zero;
            radius = 0f;
            points = ToWorld(this.points);
            closed = true;
            return points.Length > 0;
        }
    }

    public class EdgeCollider2D : Collider2D
    {
        public Vector2[] points = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };

        internal override bool WorldShape(out Vector2 center, out float radius, out Vector2[] points, out bool closed)
        {
            center = Vector2.zero;
            radius = 0f;
            points = ToWorld(this.points);
            closed = false;
            return points.Length > 0;
        }
    }
}
