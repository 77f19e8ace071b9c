/*
 * Exposes one float container as an object source, boxing its float value. A missing container
 * yields 0f and is created on write or edit. It serializes as type tag 1 and version 0 followed by
 * the container.
 */
using UnityEngine;

namespace Melvorio {
  public class OSFloat : ObjectSource {
    public FloatSourceContainer fsc;

    public override void Prepare(GameAgent ga) {
      if(fsc != null) {
        fsc.PrepareFS(ga);
      }
    }

    public override object GetValue(GameAgent ga) {
      if(fsc != null) {
        return fsc.GetValue(ga);
      }
      return 0f;
    }

    public override void WriteSerial(BulkSerialize.Writer w) {
      w.AddInt(1); // type
      w.AddInt(0); // version
      // Creates an empty container so that something is always written for ReadSerial to consume.
      if (fsc == null) {
        fsc = new FloatSourceContainer();
      }
      fsc.WriteSerial(w);
    }

    public static OSFloat ReadSerial(BulkSerialize.Reader r) {
      r.GetNextInt();//type
      r.GetNextInt();//version
      return new OSFloat {
        fsc = FloatSourceContainer.ReadSerial(r)
      };
    }

    public override void EditDraw(EditDrawer ed) {
      if(fsc == null) {
        fsc = new FloatSourceContainer();
      }
      fsc.EditDraw(ed);
    }
  }
}
