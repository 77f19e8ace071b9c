/*
 * Plays a list of mapped animation points on the agent's animation component. For each point,
 * Happen evaluates four float sources into a MapPointInfo. It plays the point at once when its
 * start frame is zero or less, and schedules it by time otherwise. The editor draws each point
 * with up, down and delete buttons, and applies any reorder or removal only after the loop has
 * finished drawing. The serialized form is a type tag, a zero, the point count and then each
 * point.
 */
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
    public class SAMapAnimation : StateAction
    {
        public MapPoint[] map;

        public override void PrepareAction(GameAgent ga)
        {
            // A null list means there is nothing to prepare; the editor and WriteSerial replace
            // null with an empty array.
            if (map == null) return;
            for (int i = 0; i < map.Length; i++)
            {
                map[i].Prepare(ga);
            }
        }

        public override void Happen(GameAgent ga)
        {
            // Nothing plays without a map or an animation component.
            if (map == null || !ga.TryGetAnim(out GameAgentAnimation gaa)) return;
            for (int i = 0; i < map.Length; i++)
            {
                var mpt = map[i];
                // The index i is passed as mapindex, so the animation component can tell points
                // apart even when they share an animid.
                MapPointInfo mpi = new MapPointInfo
                {
                    mapindex = i,
                    animid = mpt.animid,
                    rootanim = mpt.rootanim,
                    atFrame = mpt.atFrame.GetValue(ga),
                    frames = mpt.frames.GetValue(ga),
                    startAnimFrame = mpt.startAnimFrame.GetValue(ga),
                    endAnimFrame = mpt.endAnimFrame.GetValue(ga)
                };
                // Example: an atFrame of 0 or -3 calls AnimatePoint immediately, while 12 goes to
                // TimeAnimatePoint.
                if (mpi.atFrame <= 0) gaa.AnimatePoint(mpi);
                else gaa.TimeAnimatePoint(mpi);
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            if(map==null)
            {
                map = new MapPoint[0];
            }
            ed.Vertical(0, r =>
            {
                // Button clicks are only recorded here and applied after the loop, so the array is
                // not resized or reordered while it is being drawn; -1 means no request.
                int moveup = -1, remove = -1;
                for (int i = 0; i < map.Length; i++)
                {
                    ed.Horizontal(0, rr =>
                    {
                        map[i].EditDraw(ed);
                        if (GUILayout.Button(ed.Up, GUILayout.Width(20))) moveup = i;
                        // Down on row i is stored as a move-up of row i+1, so one swap of moveup
                        // and moveup-1 handles both buttons. Example: Down on row 2 sets moveup to
                        // 3 and swaps rows 3 and 2.
                        if (GUILayout.Button(ed.Down, GUILayout.Width(20))) moveup = i + 1;
                        if (GUILayout.Button(ed.Del, GUILayout.Width(20))) remove = i;
                        GUILayout.Space(4);
                    });
                }
                if(GUILayout.Button(ed.Add,GUILayout.Width(50)))
                {
                    // Adding replaces map with a longer array before the move and remove checks,
                    // so those checks use the new length.
                    ArrayUtility.AddObjectToArray(new MapPoint(), map, out map);
                }
                // The bounds reject Up on row 0 (moveup 0) and Down on the last row (moveup equals
                // Length).
                if(moveup>0 && moveup < map.Length)
                {
                    var t = map[moveup];
                    map[moveup] = map[moveup - 1];
                    map[moveup - 1] = t;
                }
                if(remove>=0 && remove < map.Length)
                {
                    ArrayUtility.RemoveIndexFromArray(remove, map, out map);
                }
            });
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt((int)SAType.MAP_ANIMATION);
            w.AddInt(0);
            if(map==null)
            {
                map = new MapPoint[0];
            }
            // The count is written first so ReadSerial can size the array before reading each
            // point.
            w.AddInt(map.Length);
            for (int i = 0; i < map.Length; i++) map[i].WriteSerial(w);
        }

        public static SAMapAnimation ReadSerial(Melvorio.BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            SAMapAnimation sap = new SAMapAnimation();
            // These reads expect the two leading ints to have been skipped just above and the
            // count to come next.
            int len = r.GetNextInt();
            sap.map = new MapPoint[len];
            for (int i = 0; i < len; i++)
            {
                sap.map[i] = new MapPoint(r);
            }
            return sap;
        }

        /// <summary>
        /// A single timed animation request, made of float sources for the start frame, duration
        /// and animation frame range, plus an animation id and a root flag.
        /// </summary>
        public class MapPoint
        {
            public FloatSourceContainer atFrame;
            public FloatSourceContainer frames;
            public string animid;
            public bool rootanim;
            public FloatSourceContainer startAnimFrame, endAnimFrame;

            /// <summary>
            /// Fills any null source with a default FloatSource; this is called before editing and
            /// writing, but not by Prepare.
            /// </summary>
            void EnsureStuff()
            {
                if (atFrame == null) atFrame = new FloatSourceContainer(new FloatSource());
                if (frames == null) frames = new FloatSourceContainer(new FloatSource());
                if (startAnimFrame == null) startAnimFrame = new FloatSourceContainer(new FloatSource());
                if (endAnimFrame == null) endAnimFrame = new FloatSourceContainer(new FloatSource());
            }

            public void Prepare(GameAgent ga)
            {
                atFrame.PrepareFS(ga);
                frames.PrepareFS(ga);
                startAnimFrame.PrepareFS(ga);
                endAnimFrame.PrepareFS(ga);
            }

            public void EditDraw(EditDrawer ed)
            {
                EnsureStuff();
                ed.Vertical(0, r =>
                {
                    GUI.Box(r, GUIContent.none);
                    ed.Horizontal(0, rr =>
                    {
                        GUILayout.Label("At Frame");
                        atFrame.EditDraw(ed);
                        GUILayout.Label("For Frames");
                        frames.EditDraw(ed);
                    });
                    ed.Horizontal(0, rr =>
                    {
                        GUILayout.Label("Anim Id");
                        animid = ed.TextFieldPick(animid, "anim", GUILayout.MinWidth(100));
                        GUILayout.Label("Root");
                        rootanim = ed.Toggle(rootanim);
                        GUILayout.Label("Anim Start Frame");
                        startAnimFrame.EditDraw(ed);
                        GUILayout.Label("End");
                        endAnimFrame.EditDraw(ed);
                    });
                });
            }

            public void WriteSerial(Writer w)
            {
                // Each point starts with a zero, which the reading constructor skips.
                w.AddInt(0);
                EnsureStuff();
                // The root flag is stored as 7 or 0, and the reader treats any positive int as
                // true.
                w.AddInt(rootanim ? 7 : 0);
                w.AddString(animid);
                atFrame.WriteSerial(w);
                frames.WriteSerial(w);
                startAnimFrame.WriteSerial(w);
                endAnimFrame.WriteSerial(w);
            }
            /// <summary>
            /// Reads the fields in exactly the order WriteSerial writes them: zero, root flag, id
            /// and then the four containers.
            /// </summary>
            public MapPoint(Reader r)
            {
                r.GetNextInt();
                rootanim = r.GetNextInt() > 0;
                animid = r.GetNextString();
                atFrame = FloatSourceContainer.ReadSerial(r);
                frames = FloatSourceContainer.ReadSerial(r);
                startAnimFrame = FloatSourceContainer.ReadSerial(r);
                endAnimFrame = FloatSourceContainer.ReadSerial(r);
            }
            public MapPoint() { }
        }
        /// <summary>
        /// Holds the values evaluated from one MapPoint for one Happen call and hands them to the
        /// animation component.
        /// </summary>
        public struct MapPointInfo
        {
            public int mapindex;
            public string animid;
            public bool rootanim;
            public float atFrame, frames;
            public float startAnimFrame, endAnimFrame;
        }
    }
}
