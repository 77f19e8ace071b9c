/*
 * Holds how one clip plays, lets an editor drawer edit a copy of it, and stores it as a version
 * number followed by four items through the bulk serializer. ReadSerial must consume items in
 * exactly the order that WriteSerial adds them.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio
{
    /// <summary>
    /// How a clip plays: speed, target blend weight, wrap mode, and whether it sticks to whole
    /// frames.
    /// </summary>
    public struct AnimConfig
    {
        public float rate;
        public float weight;
        public WrapMode wrap;
        public bool clingToFrames;

        public static AnimConfig Default
        {
            get { return new AnimConfig { rate = 1f, weight = 1f, wrap = WrapMode.Loop }; }
        }

        public AnimConfig EditDraw(EditDrawer ed, string label)
        {
            // Works on a copy because a lambda inside a struct cannot capture this; the edited
            // copy is returned, and the caller must store it.
            AnimConfig c = this;
            ed.Vertical(0f, (r) =>
            {
                GUILayout.Label(label);
                c.rate = ed.FloatField("Rate", c.rate);
                c.weight = ed.FloatField("Weight", c.weight);
                c.wrap = (WrapMode)ed.EnumPopup("Wrap", c.wrap);
                c.clingToFrames = ed.Toggle("Cling To Frames", c.clingToFrames);
            });
            return c;
        }

        public void WriteSerial(Writer w)
        {
            w.AddInt(0); // version
            w.AddFloat(rate);
            w.AddFloat(weight);
            w.AddInt((int)wrap);
            // Any positive value reads back as true, so the 7 written here and the > 0 test in
            // ReadSerial agree.
            w.AddInt(clingToFrames ? 7 : 0);
        }

        public static AnimConfig ReadSerial(Reader r)
        {
            r.GetNextInt(); // version
            return new AnimConfig
            {
                rate = r.GetNextFloat(),
                weight = r.GetNextFloat(),
                wrap = (WrapMode)r.GetNextInt(),
                clingToFrames = r.GetNextInt() > 0
            };
        }
    }
}
