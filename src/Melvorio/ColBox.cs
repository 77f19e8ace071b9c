/*
 * Tracks a capsule: a radius swept along a segment from A to B, whose ends come from bone
 * transforms plus local and world offsets. The first track always feeds A. With a second track, B
 * follows another bone; otherwise each UpdateBox moves the old A into B, so the segment covers the
 * bone's motion since the previous update. Whenever the ends change, UpdBbox refits a 2D bounding
 * box. Because this is a struct, calls change only the copy they are made on, so owners keep it in
 * a field, as HitBox does.
 */
using UnityEngine;

namespace Melvorio
{
    public struct ColBox
    {
        /// <summary>
        /// When true, z is set to 0 on every point read from a bone; AddSecondTrack reads it too,
        /// so set it before adding a second track.
        /// </summary>
        public bool forceZ0;
        private HitLine hl;
        private TrackTransformData tt;
        private TrackTransformData tt2;

        /// <summary>
        /// first point of the hit, where the bone currently is
        /// </summary>
        public Vector3 A { get { return hl.p0; } }
        /// <summary>
        /// second point, if used this is where the bone is hitting, if unused its just repeated from A
        /// </summary>
        public Vector3 B { get { return hl.p1; } }
        /// <summary>
        /// Zero unless the second track's bone id is above -1; e.g. A (1,0,0) and B (3,1,0) give
        /// (2,1,0).
        /// </summary>
        public Vector3 Movement { get { return tt2.boneid <= -1 ? Vector3.zero : hl.p1 - hl.p0; } }
        public HitLine Hitline { get { return hl; } }
        /// <summary>
        /// The offset setters only change stored track data: A and B keep their values until
        /// UpdateBox or AddSecondTrack reads the track again.
        /// </summary>
        public void SetWorldOffsetX(float x)
        {
            var v = tt.worldoffset;
            v.x = x;
            tt.worldoffset = v;
        }
        public void SetWorldOffsetY(float y)
        {
            var v = tt.worldoffset;
            v.y = y;
            tt.worldoffset = v;
        }
        public void SetWorldOffsetZ(float z)
        {
            var v = tt.worldoffset;
            v.z = z;
            tt.worldoffset = v;
        }
        public void SetLocalOffsetX(float x)
        {
            var v = tt.localoffset;
            v.x = x;
            tt.localoffset = v;
        }
        public void SetLocalOffsetY(float y)
        {
            var v = tt.localoffset;
            v.y = y;
            tt.localoffset = v;
        }
        public void SetLocalOffsetZ(float z)
        {
            var v = tt.localoffset;
            v.z = z;
            tt.localoffset = v;
        }


        //second track
        public void SetWorldOffsetX2nd(float x)
        {
            var v = tt2.worldoffset;
            v.x = x;
            tt2.worldoffset = v;
        }
        public void SetWorldOffsetY2nd(float y)
        {
            var v = tt2.worldoffset;
            v.y = y;
            tt2.worldoffset = v;
        }
        public void SetWorldOffsetZ2nd(float z)
        {
            var v = tt2.worldoffset;
            v.z = z;
            tt2.worldoffset = v;
        }
        public void SetLocalOffsetX2nd(float x)
        {
            var v = tt2.localoffset;
            v.x = x;
            tt2.localoffset = v;
        }
        public void SetLocalOffsetY2nd(float y)
        {
            var v = tt2.localoffset;
            v.y = y;
            tt2.localoffset = v;
        }
        public void SetLocalOffsetZ2nd(float z)
        {
            var v = tt2.localoffset;
            v.z = z;
            tt2.localoffset = v;
        }

        /// <summary>
        /// Leaves a zero-radius point at the origin with both tracks at their defaults; unlike
        /// Default it also refits Bbox.
        /// </summary>
        public void Reset()
        {
            this.forceZ0 = false;
            this.tt = TrackTransformData.Default;
            this.tt2 = TrackTransformData.Default;
            Radius = 0;
            hl.p0 = Vector3.zero;
            hl.p1 = this.hl.p0;
            UpdBbox();
        }
        /// <summary>
        /// No UpdBbox call here, so Bbox stays AABB2D.Default instead of being fitted to the
        /// points.
        /// </summary>
        public static ColBox Default
        {
            get
            {
                return new ColBox
                {
                    hl = new HitLine(),
                    tt = TrackTransformData.Default,
                    tt2 = TrackTransformData.Default,
                    bbox = AABB2D.Default,
                    forceZ0 = false
                };
            }
        }

        /// <summary>
        /// Setting the radius does not refit Bbox; call UpdBbox afterwards.
        /// </summary>
        public float Radius
        {
            get
            {
                return hl.radius;
            }

            set
            {
                hl.radius = value;
            }
        }

        private AABB2D bbox;
        public AABB2D Bbox { get { return bbox; } }

        /// <summary>
        /// B copies A, so a new box is a sphere until AddSecondTrack gives B its own bone.
        /// </summary>
        public ColBox(
            Transform bone, 
            int boneid, 
            Vector3 localoffset, 
            Vector3 worldoffset, 
            float radius, 
            bool forceZ0
        ){
            this.hl = new HitLine();
            this.hl.radius = radius;
            this.tt = TrackTransformData.Default;
            this.tt.boneid = boneid;
            this.tt.localoffset = localoffset;
            this.tt.worldoffset = worldoffset;
            this.tt2 = TrackTransformData.Default;
            this.hl.p0 = this.tt.GetPoint(bone);
            if(forceZ0)
            {
                this.hl.p0.z = 0;
            }
            this.hl.p1 = this.hl.p0;
            this.forceZ0 = forceZ0;
            this.bbox = AABB2D.Default;
            UpdBbox();
        }

        public static ColBox GetNonTracked(Vector3 a, Vector3 b, float rad)
        {
            var ret = new ColBox()
            {
                hl = new HitLine() { p0 = a, p1 = b, radius = rad },
                tt = TrackTransformData.Default,
                tt2 = TrackTransformData.Default,
                bbox = AABB2D.Default,
                forceZ0 = false,
            };
            ret.UpdBbox();
            return ret;
        }

        /// <summary>
        /// Switches to two-track mode, in which UpdateBox reads B from this bone and Movement
        /// becomes B minus A.
        /// </summary>
        public void AddSecondTrack(
            Transform bone,
            int boneid,
            Vector3 localoffset,
            Vector3 worldoffset
        ){
            this.tt2.boneid = boneid;
            this.tt2.localoffset = localoffset;
            this.tt2.worldoffset = worldoffset;
            this.hl.p1 = this.tt2.GetPoint(bone);
            if (forceZ0)
            {
                this.hl.p1.z = 0;
            }
            UpdBbox();
        }
        /// <summary>
        /// Passes the upper-left and lower-right corners of a square of half-size radius around
        /// each end; the padding has no z. Example: A (0,0), B (2,1), radius 0.5 give corners
        /// spanning x -0.5 to 2.5 and y -0.5 to 1.5.
        /// </summary>
        public void UpdBbox()
        {
            this.bbox.Reset();
            this.bbox.Include(hl.p0 + (Vector3.up + Vector3.left) * hl.radius); 
            this.bbox.Include(hl.p0 + (Vector3.down + Vector3.right) * hl.radius);
            this.bbox.Include(hl.p1 + (Vector3.up + Vector3.left) * hl.radius);
            this.bbox.Include(hl.p1 + (Vector3.down + Vector3.right) * hl.radius); 
        }

        public void UpdateBox(GameAgentBones bones)
        {
            if(this.tt2.boneid > -1)
            {
                var b = bones.GetBone(this.tt.boneid);
                this.hl.p0 = tt.GetPoint( b );

                b = bones.GetBone(this.tt2.boneid);
                this.hl.p1 = tt2.GetPoint( b );

                if(forceZ0)
                {
                    this.hl.p0.z = 0;
                    this.hl.p1.z = 0;
                }
            }
            else
            {
                var b = bones.GetBone(this.tt.boneid);
                // B must take the old A before A is overwritten; reversing these lines collapses
                // the sweep into a point.
                this.hl.p1 = this.hl.p0;
                this.hl.p0 = tt.GetPoint(b);
                if (forceZ0)
                {
                    this.hl.p0.z = 0;
                }
            }
            UpdBbox();
        }

        /// <summary>
        /// Capsules touch when their segments are no farther apart than the sum of both radii.
        /// </summary>
        public bool Intersect(ColBox c)
        {
            return this.hl.CheckClip(c.hl);
        }

        public bool Intersect(Vector3 pt)
        {
            return this.hl.CheckClip(pt);
        }

        public Vector3 IntersectPointAccurate(ColBox c)
        {
            var pa = hl.p0;
            var pb = c.hl.p0;

            CapColMath.FindSegmentBetweenSegments(hl.p0, hl.p1, c.hl.p0, c.hl.p1, out pa, out pb);

            var direction = pb - pa;

            return pa + direction * .5f;
        }

        //you can get some super weird results if you don't validate this result
        public Vector3 IntersectPointAccurateOnRadius(ColBox c, float minRadius)
        {
            // Returns the closest point on the other segment, but moves it out to exactly
            // minRadius along the same direction when it lies nearer. Example: pa (0,0,0), pb
            // (0.1,0,0), minRadius 0.5 give (0.5,0,0); if pa equals pb the normalized direction is
            // zero and pa comes back.
            var pa = hl.p0;
            var pb = c.hl.p0;

            CapColMath.FindSegmentBetweenSegments(hl.p0, hl.p1, c.hl.p0, c.hl.p1, out pa, out pb);

            var direction = pb - pa;


            if (direction.magnitude < minRadius)
                direction = direction.normalized * minRadius;

            return pa + direction;
        }

        /// <summary>
        /// Considers only the four end pairs, keeps the closest, with earlier pairs winning ties
        /// since the test is strict, and returns their midpoint. Example: (0,0) to (4,0) against
        /// (5,0) to (9,0) gives (4.5,0).
        /// </summary>
        public Vector3 IntersectPointFudged(ColBox c)
        {
            var pa = hl.p0;
            var pb = c.hl.p0;

            float shortest = float.MaxValue;
            if (Shorter(hl.p0, c.hl.p0, shortest, out shortest))
            {
                pa = hl.p0;
                pb = c.hl.p0;
            }
            if (Shorter(hl.p0, c.hl.p1, shortest, out shortest))
            {
                pa = hl.p0;
                pb = c.hl.p1;
            }
            if (Shorter(hl.p1, c.hl.p0, shortest, out shortest))
            {
                pa = hl.p1;
                pb = c.hl.p0;
            }
            if (Shorter(hl.p1, c.hl.p1, shortest, out shortest))
            {
                pa = hl.p1;
                pb = c.hl.p1;
            }

            var direction = pb - pa;

            return pa + direction * .5f;
        }

        /// <summary>
        /// Returns the new distance when it is strictly shorter than the best so far, otherwise the
        /// old best, so chained calls track the minimum.
        /// </summary>
        private bool Shorter(Vector3 A, Vector3 B, float shortest, out float shortesto)
        {
            float mag = (B - A).magnitude;
            if(mag < shortest)
            {
                shortesto = mag;
                return true;
            }
            else
            {
                shortesto = shortest;
                return false;
            }
        }
    }
}
