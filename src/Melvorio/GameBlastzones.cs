/*
 * Decides when a position has left the playable area and how far it is from doing so.
 * PrepareBlastzones clears the lists, then AutoSetupBlastzones adds four straight-line zones.
 * Extra zones registered with AddExtraBlastzone are turned into up to eight axis-aligned boxes by
 * UpdateExtraBlastzones. GetBlast, GetClosest and GetClosestDist read the lines first and then the
 * boxes built by the last update. CopyState copies the lines and the built boxes, not the
 * registered extra zones, so a copy keeps the boxes from the source's last update.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class GameBlastzones
    {
        /// <summary>
        /// One half-plane: position is a point on its line, and only the coordinate on the zone's
        /// axis is read, y for Bottom and Top and x for Left and Right.
        /// </summary>
        public struct BlastzoneData
        {
            public Vector2 position;
            public Blastzone.ZoneType zone;

            /// <summary>
            /// True when pos is strictly beyond the line on the zone's side; a point exactly on the
            /// line is not blasted, and None or any other zone type returns false.
            /// </summary>
            public bool Blast(Vector2 pos)
            {
                switch(zone)
                {
                    case Blastzone.ZoneType.Bottom:
                        return (pos.y < position.y);
                    case Blastzone.ZoneType.Left:
                        return (pos.x < position.x);
                    case Blastzone.ZoneType.Right:
                        return (pos.x > position.x);
                    case Blastzone.ZoneType.Top:
                        return (pos.y > position.y);
                }
                return false;
            }

            /// <summary>
            /// Vector from the line toward pos along the zone's axis, clamped at zero; Left and
            /// Right mirror each other's sign, so for Left with position.x = -10 and pos.x = 4 the
            /// length is 14.
            /// </summary>
            public Vector2 Dist(Vector2 pos)
            {
                switch (zone)
                {
                    case Blastzone.ZoneType.Left:
                        return Vector2.left * Mathf.Clamp(pos.x - position.x, 0f, float.MaxValue);
                    case Blastzone.ZoneType.Right:
                        return Vector2.right * Mathf.Clamp(position.x - pos.x, 0f, float.MaxValue);
                    case Blastzone.ZoneType.Top:
                        return Vector2.up * Mathf.Clamp(position.y - pos.y, 0f, float.MaxValue);
                    // Bottom and any other type land here, so a None zone measures like Bottom.
                    default:
                        return Vector2.down * Mathf.Clamp(pos.y - position.y, 0f, float.MaxValue);
                }
            }

            public BlastzoneData(Vector2 pos, Blastzone.ZoneType zonetype)
            {
                position = pos;
                zone = zonetype;
            }
        }

        /// <summary>
        /// Line zones are tested in list order, so when a point is past two lines at a corner, the
        /// earlier one is reported.
        /// </summary>
        List<BlastzoneData> blastzones = new List<BlastzoneData>();
        /// <summary>
        /// Registered extra zones take effect only once UpdateExtraBlastzones copies them into the
        /// box arrays below.
        /// </summary>
        List<GameAgentStage.ExtraBlastzone> extraBlastzones = new List<GameAgentStage.ExtraBlastzone>();

        /// <summary>
        /// Parallel fixed arrays: slot i holds the box and zone type of one extra zone, and only
        /// the first ebSetup slots are valid.
        /// </summary>
        AABB2D[] ebBoxes = new AABB2D[8];
        Blastzone.ZoneType[] ebBlast = new Blastzone.ZoneType[8];
        int ebSetup = 0;

        public void CopyState(GameBlastzones blast)
        {
            blastzones.Clear();
            blastzones.AddRange(blast.blastzones);
            ebSetup = blast.ebSetup;
            System.Array.Copy(blast.ebBoxes, ebBoxes, 8);
            System.Array.Copy(blast.ebBlast, ebBlast, 8);
        }

        /// <summary>
        /// Empties both lists but leaves ebSetup, so boxes from the last UpdateExtraBlastzones
        /// still count until it runs again.
        /// </summary>
        public void PrepareBlastzones()
        {
            blastzones.Clear();
            extraBlastzones.Clear();
        }

        public void DestroyCleanUp()
        {
            blastzones.Clear();
            extraBlastzones.Clear();
        }

        /// <summary>
        /// Adds without clearing, so calling it twice without PrepareBlastzones doubles the zones.
        /// Example: stage corners topl (-20, 10) and botr (20, -5) with xBlast 15, topBlast 12 and
        /// bottomBlast 8 give lines at x = -35, x = 35, y = 22 and y = -13.
        /// </summary>
        public void AutoSetupBlastzones(GameInstance context, AABB2D stageBounds, float xBlast, float topBlast, float bottomBlast)
        {
            blastzones.Add(new BlastzoneData(stageBounds.botr + Vector2.down * bottomBlast, Blastzone.ZoneType.Bottom));
            blastzones.Add(new BlastzoneData(stageBounds.topl + Vector2.left * xBlast, Blastzone.ZoneType.Left));
            blastzones.Add(new BlastzoneData(stageBounds.botr + Vector2.right * xBlast, Blastzone.ZoneType.Right));
            blastzones.Add(new BlastzoneData(stageBounds.topl + Vector2.up * topBlast, Blastzone.ZoneType.Top));
        }

        public void AddExtraBlastzone(GameAgentStage.ExtraBlastzone eb)
        {
            // Equal entries are ignored, so a zone registered twice is boxed only once.
            if(!extraBlastzones.Contains(eb))
            {
                extraBlastzones.Add(eb);
            }
        }

        public void RemoveExtraBlastzone(GameAgentStage.ExtraBlastzone eb)
        {
            // Removing an entry that is not present leaves the list unchanged.
            extraBlastzones.Remove(eb);
        }

        public void UpdateExtraBlastzones()
        {
            ebSetup = 0;
            int count = extraBlastzones.Count;
            // Only the first eight registered zones get boxes; any beyond that are ignored by
            // blast and distance checks.
            for(int i = 0; i < count && i < 8; ++i)
            {
                var x = extraBlastzones[i];
                // The box is grown to cover both end points a and b, whichever order they are in.
                AABB2D aabb = AABB2D.Default;
                aabb.Include(x.a.position, x.b.position);
                ebBoxes[ebSetup] = aabb;
                ebBlast[ebSetup++] = x.zoneType;
            }
        }

        public Blastzone.ZoneType GetBlast(Vector2 pos)
        {
            int blastzoneCount = blastzones.Count;
            for (int i = 0; i < blastzoneCount; ++i)
            {
                var x = blastzones[i];
                if (x.Blast(pos)) return x.zone;
            }

            // Boxes are checked only when no line matched, and a point counts when it is inside a
            // box, not beyond an edge.
            for(int i = 0; i < ebSetup; ++i)
            {
                if(ebBoxes[i].Inside(pos))
                {
                    return ebBlast[i];
                }
            }

            return Blastzone.ZoneType.None;
        }

        /// <summary>
        /// Line distances here are signed: a point already past a line gets a negative value and so
        /// beats every zone it has not crossed. Example: a Left line at x = -10 with pos.x = 4
        /// gives 14, and a Bottom line at y = -8 with pos.y = 2 gives 10, so Bottom is closest.
        /// </summary>
        public BlastzoneData GetClosest(Vector2 pos)
        {
            int closestIndex = 0;
            float closestDist = float.MaxValue;
            for (int i = 0; i < blastzones.Count; ++i)
            {
                var x = blastzones[i];
                float t;
                switch(x.zone)
                {
                    case Blastzone.ZoneType.Top:
                        t = x.position.y - pos.y;
                        break;
                    case Blastzone.ZoneType.Left:
                        t = pos.x - x.position.x;
                        break;
                    case Blastzone.ZoneType.Right:
                        t = x.position.x - pos.x;
                        break;
                    default:
                        t = pos.y - x.position.y;
                        break;
                }

                if(t < closestDist)
                {
                    closestDist = t;
                    closestIndex = i;
                }
            }

            // A box replaces the line answer only if its DistanceTo the point is strictly smaller.
            // The result then carries the box centre as its position, so Blast and Dist on it
            // compare against that centre.
            if(ebSetup > 0)
            {
                AABB2D pos2d = new AABB2D() { topl = pos, botr = pos };

                int extraBox = -1;
                for(int i = 0; i < ebSetup; ++i)
                {
                    var box = ebBoxes[i];
                    float t = box.DistanceTo(pos2d);
                    if(t < closestDist)
                    {
                        closestDist = t;
                        extraBox = i;
                    }
                }

                if(extraBox > -1)
                {
                    return new BlastzoneData()
                    {
                        position = ebBoxes[extraBox].center,
                        zone = ebBlast[extraBox]
                    };
                }
            }

            // Expects at least one line zone when no box was chosen, since index 0 is read here.
            return blastzones[closestIndex];
        }

        /// <summary>
        /// Same scan as GetClosest, but each line distance is clamped at zero, so a point already
        /// past a line returns 0 rather than a negative number.
        /// </summary>
        public float GetClosestDist(Vector2 pos)
        {
            float closestDist = float.MaxValue;
            for (int i = 0; i < blastzones.Count; ++i)
            {
                var x = blastzones[i];
                float t;
                switch (x.zone)
                {
                    case Blastzone.ZoneType.Top:
                        t = Mathf.Clamp(x.position.y - pos.y, 0f, float.MaxValue);
                        break;
                    case Blastzone.ZoneType.Left:
                        t = Mathf.Clamp(pos.x - x.position.x, 0f, float.MaxValue);
                        break;
                    case Blastzone.ZoneType.Right:
                        t = Mathf.Clamp(x.position.x - pos.x, 0f, float.MaxValue);
                        break;
                    default:
                        t = Mathf.Clamp(pos.y - x.position.y, 0f, float.MaxValue);
                        break;
                }

                if (t < closestDist)
                {
                    closestDist = t;
                }
            }

            if (ebSetup > 0)
            {
                AABB2D pos2d = new AABB2D() { topl = pos, botr = pos };
                for (int i = 0; i < ebSetup; ++i)
                {
                    var box = ebBoxes[i];
                    float t = box.DistanceTo(pos2d);
                    if (t < closestDist)
                    {
                        closestDist = t;
                    }
                }
            }

            return closestDist;
        }

        public AABB2D GetBlastBox()
        {
            // Each edge starts at an extreme and moves only when a zone lies further inward. With
            // several zones on one side, the innermost line sets that edge: largest y for Bottom,
            // largest x for Left, smallest x for Right and smallest y for Top.
            AABB2D bounds = new AABB2D(float.MaxValue, float.MinValue, float.MinValue, float.MaxValue);
            for (int i = blastzones.Count - 1; i > -1; --i)
            {
                var x = blastzones[i];
                switch (x.zone)
                {
                    case Blastzone.ZoneType.Bottom:
                        if (x.position.y > bounds.botr.y)
                        {
                            bounds.botr.y = x.position.y;
                        }
                        break;
                    case Blastzone.ZoneType.Left:
                        if (x.position.x > bounds.topl.x)
                        {
                            bounds.topl.x = x.position.x;
                        }
                        break;
                    case Blastzone.ZoneType.Right:
                        if (x.position.x < bounds.botr.x)
                        {
                            bounds.botr.x = x.position.x;
                        }
                        break;
                    case Blastzone.ZoneType.Top:
                        if (x.position.y < bounds.topl.y)
                        {
                            bounds.topl.y = x.position.y;
                        }
                        break;
                }
            }

            return bounds;
        }

        public void DrawGizmoBox()
        {
            AABB2D bounds = GetBlastBox();
            // Draws only the line-zone bounds from GetBlastBox, in red; extra boxes are not drawn.
            GizmosUtility.DrawBox(bounds.topl, bounds.botr, Color.red, false);
        }
    }
}
