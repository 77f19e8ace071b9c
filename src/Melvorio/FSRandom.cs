/*
 * Draws a random float between two child float sources using the match context's random. The
 * children default to the constants 0 and 1 when they are missing. PrepareFS, WriteSerial and
 * EditDraw create them if needed, and GetValue evaluates min before max on every read.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A number from the match's seeded random, min inclusive, max exclusive, so replays and
    /// rollback draw the same values. Read-only.
    /// </summary>
    public class FSRandom : FloatSource
    {
        public FloatSourceContainer min;
        public FloatSourceContainer max;

        void EnsureFS()
        {
            // A new FSRandom therefore covers the range 0 to 1 until it is edited.
            if (min == null) min = new FloatSourceContainer(new FloatSource(0f));
            if (max == null) max = new FloatSourceContainer(new FloatSource(1f));
        }

        public override void PrepareFS(GameAgent ga)
        {
            EnsureFS();
            min.PrepareFS(ga);
            max.PrepareFS(ga);
        }

        public override float GetValue(GameAgent ga)
        {
            // Nothing is cached, so every read calls RangeFloat again. The order min, then max,
            // matters when the children are random sources themselves.
            return ga.Context.random.RangeFloat(min.GetValue(ga), max.GetValue(ga));
        }

        /// <summary>
        /// Writing is ignored.
        /// </summary>
        public override void SetValue(float value, GameAgent ga)
        {
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.RandomId);
            w.AddInt(0);
            EnsureFS();
            min.WriteSerial(w);
            max.WriteSerial(w);
        }

        static public FSRandom ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            // Unlike the other sources here, the record has no field of its own after the type id
            // and 0, only the two child records.
            return new FSRandom { min = FloatSourceContainer.ReadSerial(r), max = FloatSourceContainer.ReadSerial(r) };
        }

        public override void EditDraw(EditDrawer ed)
        {
            EnsureFS();
            ed.Horizontal(0f, rr =>
            {
                GUILayout.Label("Random from");
                min.EditDraw(ed);
                GUILayout.Label("to");
                max.EditDraw(ed);
            });
        }
    }
}
