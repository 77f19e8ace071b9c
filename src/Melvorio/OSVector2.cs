/*
 * Builds a Vector2 object source from two float containers, one per axis. Prepare and GetValue
 * pass the agent to each container. It serializes as type tag 2 and version 0 followed by x then
 * y, creating any missing container first.
 */
using UnityEngine;

namespace Melvorio {
  public class OSVector2 : ObjectSource {
    public FloatSourceContainer x;
    public FloatSourceContainer y;

    public override void Prepare(GameAgent ga) {
      if(x!=null) {
        x.PrepareFS(ga);
      }
      if(y!=null) {
        y.PrepareFS(ga);
      }
    }

    public override object GetValue(GameAgent ga) {
      // Both axes are needed; if either container is missing the result is Vector2.zero, and the
      // other axis is ignored.
      if (x != null && y  != null) {
        Vector2 ret = Vector2.zero;
        ret.x = x.GetValue(ga);
        ret.y = y.GetValue(ga);
        return ret;
      }
      return Vector2.zero;
    }

    public override void WriteSerial(BulkSerialize.Writer w) {
      w.AddInt(2); // type
      w.AddInt(0); // version
      if (x == null) {
        x = new FloatSourceContainer();
      }
      x.WriteSerial(w);
      if (y == null) {
        y = new FloatSourceContainer();
      }
      y.WriteSerial(w);
    }

    public static OSVector2 ReadSerial(BulkSerialize.Reader r) {
      r.GetNextInt();//type
      r.GetNextInt();//version
      return new OSVector2 {
        x = FloatSourceContainer.ReadSerial(r),
        y = FloatSourceContainer.ReadSerial(r)
      };
    }

    /// <summary>
    /// Missing containers are created before drawing, so the x and y fields are always editable.
    /// </summary>
    public override void EditDraw(EditDrawer ed) {
      if(x == null) {
        x = new FloatSourceContainer();
      }
      if(y == null) {
        y = new FloatSourceContainer();
      }
      ed.Horizontal(0f, (r) => {
        GUILayout.Label("X:");
        x.EditDraw(ed);
        GUILayout.Label("Y:");
        y.EditDraw(ed);
      });
    }
  }
}
