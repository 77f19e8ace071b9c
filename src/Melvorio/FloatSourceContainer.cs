/*
 * Wraps a single FloatSource so editors and scripts can hold a source that may be null or swapped
 * out. PrepareFS, GetValue and SetValue forward to the wrapped source; when it is null they do
 * nothing, and GetValue returns 0. EditDraw and WriteSerial first replace a null source with a
 * base FloatSource holding 0. The container adds no bytes of its own, so ReadSerial hands the
 * stream straight to FloatSource.ReadSerial.
 */
using UnityEngine;

namespace Melvorio
{
    public class FloatSourceContainer
    {
        public FloatSource fs;
                
        public FloatSourceContainer()
        {
        }
        public FloatSourceContainer(FloatSource f)
        {
            fs = f;
        }
        public void EditDraw(EditDrawer ed)
        {
            if (fs == null)
            {
                fs = new FloatSource();
            }
            ed.Vertical(0.0f, (Rect r) => { 
                GUILayout.Space(2.0f);
                ed.Horizontal(0.0f, (Rect rr) =>
                {
                    GUILayout.Space(2.0f);
                    ed.DrawCustomBox(rr);
                    fs.EditDraw(ed);
                    ed.FontSize(14, () =>
                    {
                        if (GUILayout.Button("♋", GUILayout.Width(25.0f)))
                        {
                            // The picked source replaces fs directly and PrepareFS is not called
                            // here. A replacement that resolves lookups therefore needs PrepareFS
                            // before it is read.
                            ed.OpenSelectFloatSourceWindow((FloatSource sfs) =>
                            {
                                fs = sfs;
                            }, "Select Float Source");
                        }
                    });
                    GUILayout.Space(2.0f);
                });
                GUILayout.Space(2.0f);
            });                      
        }
        public void PrepareFS(GameAgent ga)
        {
            if (fs != null)
            {
                fs.PrepareFS(ga);
            }
        }
        public float GetValue(GameAgent ga)
        {
            if (fs != null)
            {
                return fs.GetValue(ga);
            }
            return 0.0f;
        }
        public void SetValue(float value, GameAgent ga)
        {
            if (fs != null)
            {
                fs.SetValue(value, ga);
            }
        }
        public void WriteSerial(BulkSerialize.Writer w)
        {
            if (fs == null)
            {
                // The placeholder makes the stream always hold a complete source record for
                // ReadSerial to consume.
                fs = new FloatSource();
            }
            fs.WriteSerial(w);
        }
        public static FloatSourceContainer ReadSerial(BulkSerialize.Reader r)
        {
            return new FloatSourceContainer(FloatSource.ReadSerial(r));
        }
    }
}
