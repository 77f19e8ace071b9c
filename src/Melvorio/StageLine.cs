using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// One stage collision segment (y up). dir is end - start and normal its left perpendicular, so
    /// a floor runs left to right with its normal up. The prev fields hold the line's place one
    /// update earlier, for lines that move; BBox covers both places.
    /// </summary>
    public struct StageLine
    {
        [System.Flags]
        public enum WallType
        {
            NONE = 0,
            FLOOR = 1,
            // WALL_L faces right (the wall on an agent's left), WALL_R faces left.
            WALL_L = 2,
            WALL_R = 4,
            ROOF = 8,
            CEIL = ROOF,
            WALLS = WALL_L | WALL_R,
            NOTFLOOR = WALLS | ROOF,
            ANY = FLOOR | NOTFLOOR,
        }

        /// <summary>
        /// Ordered: SOLID always blocks; PASS lines are skipped by pass-through checks; FALL lines
        /// can also be dropped through.
        /// </summary>
        public enum Solidity
        {
            SOLID,
            PASS,
            FALL,
        }

        /// <summary>
        /// None is the "ignore nothing" value of MovementConfig.ignoreStageLayer, so lines sit on
        /// Main.
        /// </summary>
        public enum StageLayer
        {
            None,
            Main,
        }

        public Vector2 start;
        public Vector2 end;
        public Vector2 startprev;
        public Vector2 endprev;
        public Vector2 dir;
        public Vector2 dirprev;
        public Vector2 normal;
        public float length;
        public float invlength;
        public WallType type;
        public Solidity Solid;
        public StageLayer stageLayer;
        public int order_added;
        public AABB2D BBox;
        public bool Moving;
        /// <summary>
        /// Units per second that the line carries whatever stands on it, along dir.
        /// </summary>
        public int ConveyorSpeed;
        public LineMath.LineSegment line;
        public bool Active { get; private set; }

        /// <summary>
        /// Tilt of dir in degrees, counter-clockwise from +x: 0 for a flat floor.
        /// </summary>
        public float angle
        {
            get { return Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg; }
        }

        public static StageLine Default
        {
            get
            {
                return new StageLine { order_added = -1, type = WallType.NONE, BBox = AABB2D.Default };
            }
        }

        public void Activate()
        {
            Active = true;
        }

        public void Deactivate()
        {
            Active = false;
        }

        /// <summary>
        /// Places the line. With keepPrev the old place becomes the prev one (the line moved this
        /// update); without it the line is placed fresh and does not count as moving.
        /// </summary>
        public void SetPoints(Vector2 start, Vector2 end, bool keepPrev)
        {
            if (keepPrev)
            {
                startprev = this.start;
                endprev = this.end;
            }
            else
            {
                startprev = start;
                endprev = end;
            }
            this.start = start;
            this.end = end;
            dirprev = endprev - startprev;
            dir = end - start;
            length = dir.magnitude;
            invlength = length > 0f ? 1f / length : 0f;
            normal = VectorUtility.OrthoV2(dir) * invlength;
            line = new LineMath.LineSegment(start, end);
            Moving = start != startprev || end != endprev;
            BBox = AABB2D.Default;
            BBox.Include(start, end);
            BBox.Include(startprev, endprev);
        }

        /// <summary>
        /// The side a normal faces: up-facing (45 degrees or flatter) is a floor, down-facing a
        /// roof, otherwise a wall.
        /// </summary>
        public static WallType TypeFromNormal(Vector2 normal)
        {
            if (Mathf.Abs(normal.y) >= Mathf.Abs(normal.x))
            {
                return normal.y > 0f ? WallType.FLOOR : WallType.ROOF;
            }
            return normal.x > 0f ? WallType.WALL_L : WallType.WALL_R;
        }

        /// <summary>
        /// How far the point at ratio along the line moved over the last update. Unless lineOnly,
        /// the conveyor's carry for one frame is added.
        /// </summary>
        public Vector2 Movement(float ratio, bool lineOnly)
        {
            Vector2 moved = (start + dir * ratio) - (startprev + dirprev * ratio);
            if (!lineOnly && ConveyorSpeed != 0)
            {
                moved += dir * (invlength * ConveyorSpeed / 60f);
            }
            return moved;
        }
    }
}
