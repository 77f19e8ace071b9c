/*
 * Converts the points of an edge or polygon collider into world-space stage lines and keeps them
 * registered with a GameStage. Subclasses only supply the local points and whether they close.
 * Place builds one line per segment, rebuilds the array when the segment count changes, and
 * reverses counterclockwise loops so their normals face outward. The active flag guards Activate
 * and Deactivate so that lines are added and removed at most once per cycle, and DestroyCleanUp
 * reuses Deactivate.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Turns a 2D collider's points into stage lines and keeps them in the GameStage: placed on
    /// Prepare, added on Activate, moved with parent on updLines, removed on Deactivate. With type
    /// ANY each line's type comes from its normal.
    /// </summary>
    [System.Serializable]
    public abstract class ColliderStageSource : StageSource
    {
        public Transform parent;
        public StageLine.Solidity solid = StageLine.Solidity.SOLID;
        public StageLine.StageLayer stageLayer = StageLine.StageLayer.Main;
        public int conveyorSpeed;

        [System.NonSerialized]
        StageLine[] lines = new StageLine[0];
        [System.NonSerialized]
        bool active;

        /// <summary>
        /// The collider's points in parent's space, and whether they close into a loop.
        /// </summary>
        protected abstract Vector2[] LocalPoints(out bool closed);

        void Place(bool keepPrev)
        {
            bool closed;
            Vector2[] pts = LocalPoints(out closed);
            int count = pts.Length;
            // Segment count: fewer than two points give none, an open chain of 4 points gives 3,
            // and a closed loop of 4 gives 4, including the closing segment.
            int n = count < 2 ? 0 : closed ? count : count - 1;
            if (lines.Length != n)
            {
                lines = new StageLine[n];
                for (int i = 0; i < n; i++)
                {
                    lines[i] = StageLine.Default;
                }
                // Freshly created lines are placed without keeping earlier state, as on Prepare.
                keepPrev = false;
            }
            // A loop is walked clockwise so that every normal points out of the shape.
            bool reverse = closed && SignedArea(pts) > 0f;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = pts[reverse ? count - 1 - i : i];
                // When reversed, segment i runs from point count-1-i to the point before it: with
                // 4 points, i=0 joins 3 to 2, and i=3 joins 0 to (6-3)%4 = 3, closing the loop.
                // Going forward, (i+1)%count wraps the last point back to 0.
                Vector2 b = pts[reverse ? (2 * count - 2 - i) % count : (i + 1) % count];
                StageLine l = lines[i];
                // Points are mapped through parent, so parent must be set, and its current
                // transform decides the world positions.
                l.SetPoints(parent.TransformPoint(a), parent.TransformPoint(b), keepPrev);
                l.type = type == StageLine.WallType.ANY ? StageLine.TypeFromNormal(l.normal) : type;
                l.Solid = solid;
                l.stageLayer = stageLayer;
                l.ConveyorSpeed = conveyorSpeed;
                lines[i] = l;
            }
        }

        /// <summary>
        /// Shoelace sum, twice the polygon's area; it is positive for counterclockwise points in a
        /// y-up space, which is the case Place reverses.
        /// </summary>
        static float SignedArea(Vector2[] pts)
        {
            float a = 0f;
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 p = pts[i], q = pts[(i + 1) % pts.Length];
                a += p.x * q.y - q.x * p.y;
            }
            return a;
        }

        public override void Prepare(GameStage stage)
        {
            Place(false);
        }

        public override void Activate(GameStage stage)
        {
            if (!active)
            {
                // Placed afresh before registering, so the lines follow the collider and parent as
                // they are at activation.
                Place(false);
                stage.ActivateStageLine(lines);
                active = true;
            }
        }

        public override void Deactivate(GameStage stage)
        {
            if (active)
            {
                stage.DeactivateStageLine(lines);
                active = false;
            }
        }

        public override void updLines(GameStage stage)
        {
            Place(true);
            stage.UpdateStageLines(lines);
        }

        public override void DestroyCleanUp(GameStage stage)
        {
            Deactivate(stage);
        }

        public override void gizmolines()
        {
            for (int i = 0; i < lines.Length; i++)
            {
                GizmosUtility.DrawGizmoLine(lines[i].start, lines[i].end, Color.green);
                GizmosUtility.DrawGizmoLine((lines[i].start + lines[i].end) * 0.5f, (lines[i].start + lines[i].end) * 0.5f + lines[i].normal, Color.yellow);
            }
        }

        public void CopyStateAssumeIdentical(ColliderStageSource other)
        {
            if (lines.Length != other.lines.Length)
            {
                lines = new StageLine[other.lines.Length];
            }
            // Takes other's lines as they are instead of placing them from this collider, so both
            // sources must describe the same shape.
            System.Array.Copy(other.lines, lines, lines.Length);
            active = other.active;
        }

        public bool GetFirstStageLine(out StageLine sl)
        {
            // With no lines, the out value is StageLine.Default and false is returned.
            sl = lines.Length > 0 ? lines[0] : StageLine.Default;
            return lines.Length > 0;
        }
    }

    [System.Serializable]
    public class EdgeColliderStageSource : ColliderStageSource
    {
        public EdgeCollider2D edge;

        protected override Vector2[] LocalPoints(out bool closed)
        {
            closed = false;
            return Offset(edge.points, edge.offset);
        }

        internal static Vector2[] Offset(Vector2[] points, Vector2 offset)
        {
            // A zero offset returns the collider's own array unchanged; otherwise a shifted copy
            // is made.
            if (offset == Vector2.zero)
            {
                return points;
            }
            Vector2[] moved = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                moved[i] = points[i] + offset;
            }
            return moved;
        }
    }

    [System.Serializable]
    public class PolygonColliderStageSource : ColliderStageSource
    {
        public PolygonCollider2D edge;

        protected override Vector2[] LocalPoints(out bool closed)
        {
            closed = true;
            return EdgeColliderStageSource.Offset(edge.points, edge.offset);
        }
    }
}
